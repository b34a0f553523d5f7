/*
 * The two categories written into each log line after the id.
 */
namespace Infrastructure.Common.Enums
{
    public enum LordaliaLogType
    {
        General,
        Application
    }
}
