/*
 * Checks, in process and with no device, the request queue's order and send flag, the checksum
 * against its check value, and the byte page's read-back and number search.
 */
using System.Text;
using LocalPult;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The rules of the request queue, the frame checksum and the received page.
  /// </summary>
  public class CoreTests
  {
    [Fact]
    public void QueueGivesRequestsInOrderAndHoldsSendingWhileOneIsInFlight()
    {
      var queue = new MyQueue();
      Assert.True(queue.CanSend);
      queue.Set(new FrameName_and_FileName_Struct("GET /a.htm", "left"));
      queue.Set(new FrameName_and_FileName_Struct("GET /b.htm", "right"));
      Assert.Equal(2, queue.Count);

      Assert.Equal("GET /a.htm", queue.Get().FileName);
      Assert.False(queue.CanSend);
      Assert.Equal("GET /a.htm", queue.TekFileName);
      Assert.Equal("left", queue.TekFrameName);
      Assert.Equal(1, queue.Count);
      Assert.Equal("GET /b.htm", queue.Get().FileName);
    }

    [Fact]
    public void ChecksumIsModbusCrc()
    {
      // Only the first 9 bytes are summed, and the two trailing x's show that the length argument,
      // not the array size, bounds the loop.
      Assert.Equal(0x4B37, Crc16.ComputeChecksum(Encoding.ASCII.GetBytes("123456789xx"), 9));
    }

    [Fact]
    public void PageIsReadBackInCodePage1251()
    {
      byte[] bytes = Encoding.GetEncoding(1251).GetBytes("Скорость 10");
      var page = new MyMemoryStream(16);
      // Writing two bytes and then clearing them shows that Clear drops earlier content, so the
      // length ends at 11 and not 13.
      page.Write(new byte[] { 1, 2 }, 0, 2);
      page.Clear();
      page.Write(bytes, 0, 5);
      page.Write(bytes, 5, bytes.Length - 5);

      Assert.Equal(11, page.length);
      Assert.Equal("Скорость 10", page.FromHTMLToString());
      // Read takes byte offsets, and code page 1251 gives one byte per Cyrillic letter, so bytes 3
      // to 7 decode to five letters.
      Assert.Equal("рость", page.Read(3, 5));
      Assert.Equal(bytes, page.CopyToMemoryStream().ToArray());
    }

    [Fact]
    public void SearchLastStrGivesTheNumberAfterTheLastOccurrence()
    {
      byte[] bytes = Encoding.GetEncoding(1251).GetBytes("CurPos=5 ... CurPos=42%");
      var page = new MyMemoryStream(64);
      page.Write(bytes, 0, bytes.Length);
      // CurPos occurs twice; the last occurrence gives 42, and the digits stop at the percent
      // sign.
      Assert.Equal(42, page.SearchLastStr("CurPos"));
      Assert.Equal(-1, page.SearchLastStr("Total"));
    }
  }
}
