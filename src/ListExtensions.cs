/*
 * Shuffles a list in place with the Fisher–Yates method, drawing positions from the given Random.
 */
using System;
using System.Collections.Generic;



public static class ListExtensions
{
    public static void Shuffle<T>(this IList<T> list, System.Random rnd)
    {
        int n = list.Count;
        while (n > 1)
        {
            n--;
            // k ranges from 0 to n inclusive, so an element may stay where it is.
            int k = rnd.Next(n + 1);
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }
}
