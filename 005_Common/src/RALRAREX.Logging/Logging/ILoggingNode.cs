/*
 * Named link in an owner chain; LogProvider walks Owner to build sender paths.
 */
namespace RALRAREX.Logging.Logging
{
    public interface ILoggingNode
    {
        string Name { get; }
        LogProvider LogProvider { get; }
        object Owner { get; }
    }
}
