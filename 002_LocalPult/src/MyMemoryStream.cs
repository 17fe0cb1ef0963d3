using System;
using System.IO;
using System.Text;

namespace LocalPult
{
  /// <summary>
  /// The page being received from the device, held as bytes in code page 1251.
  /// </summary>
  public class MyMemoryStream : MemoryStream
  {
    private static readonly Encoding Win1251Encoding = Encoding.GetEncoding(1251);

    public MyMemoryStream(int capacity)
      : base(capacity)
    {
    }

    public int length
    {
      get { return (int)Length; }
    }

    public void Clear()
    {
      SetLength(0);
    }

    public string Read(int pos, int count)
    {
      return Win1251Encoding.GetString(GetBuffer(), pos, count);
    }

    public string FromHTMLToString()
    {
      return Read(0, length);
    }

    public MemoryStream CopyToMemoryStream()
    {
      return new MemoryStream(ToArray());
    }

    /// <summary>
    /// The number written after the last occurrence of s ("CurPos=42" gives 42), or -1 where s
    /// does not occur or no number follows it yet.
    /// </summary>
    public int SearchLastStr(string s)
    {
      string text = FromHTMLToString();
      int pos = text.LastIndexOf(s, StringComparison.Ordinal);
      if (pos == -1)
        return -1;
      pos += s.Length;
      while (pos < text.Length && "=:\"' ".IndexOf(text[pos]) != -1)
        pos++;
      int start = pos;
      while (pos < text.Length && Char.IsDigit(text[pos]))
        pos++;
      if (pos == start)
        return -1;
      return Int32.Parse(text.Substring(start, pos - start));
    }
  }
}
