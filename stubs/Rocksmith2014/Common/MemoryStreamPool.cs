// Stand-in for Rocksmith2014.Common: the shared pool of memory streams.
using Microsoft.IO;

namespace Rocksmith2014.Common;

public static class MemoryStreamPool
{
    public static RecyclableMemoryStreamManager Default { get; } = new();
}
