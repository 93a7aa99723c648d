// Stand-in for the widely shared EasingFunction script (MIT easing equations): the easing curves the game calls.
using System;

public static class EasingFunction
{
    public static float EaseOutSine(float start, float end, float value)
    {
        end -= start;
        return end * (float)Math.Sin(value * (Math.PI * 0.5)) + start;
    }
}
