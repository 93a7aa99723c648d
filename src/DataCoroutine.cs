using System.Collections;
using UnityEngine;

/// <summary>
/// Runs a routine on an owner and keeps the data it hands back: every value the routine yields that is a T
/// becomes <see cref="result"/> (so the last such value wins); all other yields pass through as usual.
/// Yield on <see cref="coroutine"/> to wait until the routine has finished.
/// </summary>
public class DataCoroutine<T>
{
    public Coroutine coroutine { get; private set; }
    public T result;
    private readonly IEnumerator _target;

    public DataCoroutine(MonoBehaviour owner, IEnumerator target)
    {
        _target = target;
        coroutine = owner.StartCoroutine(Run());
    }

    private IEnumerator Run()
    {
        while (_target.MoveNext())
        {
            if (_target.Current is T data)
                result = data;
            else
                yield return _target.Current;
        }
    }
}
