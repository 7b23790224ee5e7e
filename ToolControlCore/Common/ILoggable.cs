namespace Common
{
    /// <summary>
    /// An object that describes itself in one log line.
    /// </summary>
    public interface ILoggable
    {
        string LogInfo();
    }
}
