/*
 * Token bucket holding up to 24 tokens, refilling at four per unit of now; each accepted call
 * spends its cost.
 */
namespace VikingCodex.Core;

public sealed class RateLimit
{
    private double tokens = 24;
    private double last;

    public bool Accept(double now, int cost = 1)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        tokens = Math.Min(24, tokens + Math.Max(0, now - last) * 4d);
        // last never moves backwards, so a clock stepping back earns no refill. An emptied bucket
        // holds 6 tokens after 1.5 units.
        last = Math.Max(last, now);
        if (cost < 1 || cost > 24 || tokens < cost) return false;
        tokens -= cost;
        return true;
    }
}
