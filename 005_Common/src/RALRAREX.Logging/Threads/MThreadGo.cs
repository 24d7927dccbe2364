/*
 * Body of an MThread; receives its own IThreadOrTask for stop checks and logging.
 */
namespace RALRAREX.Logging.Threads
{
    public delegate void MThreadGo(IThreadOrTask nt);
}
