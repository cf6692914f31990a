// Stand-in for Yitter.IdGenerator, which no registry serves: unique, increasing 64-bit ids made from
// the clock in milliseconds and a sequence within the millisecond.
namespace Yitter.IdGenerator;

public static class YitIdHelper
{
    private static readonly object Gate = new();
    private static long _last;

    public static long NextId()
    {
        lock (Gate)
        {
            var id = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1_600_000_000_000L) << 16;
            _last = id > _last ? id : _last + 1;
            return _last;
        }
    }
}
