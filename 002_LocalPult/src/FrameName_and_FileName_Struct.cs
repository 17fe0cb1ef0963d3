namespace LocalPult
{
  /// <summary>
  /// A request for the device: the request line (file name) and the frame that shows its answer.
  /// </summary>
  public struct FrameName_and_FileName_Struct
  {
    public string FileName;
    public string FrameName;

    public FrameName_and_FileName_Struct(string filename, string framename)
    {
      FileName = filename;
      FrameName = framename;
    }
  }
}
