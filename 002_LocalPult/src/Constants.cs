/*
 * Holds two fixed name patterns as shared compile-time constants.
 */
namespace LocalPult
{
  public static class Constants
  {
    public const string pipe_pattern = "vkm_pipe";
    public const string chart_pattern = "vkm_chart";
  }
}
