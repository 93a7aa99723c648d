using System;
using System.Collections.Generic;

/// <summary>
/// A list of listeners called in priority order: lower priorities first, equal ones in the order they were added.
/// A failing listener does not stop the others; the failures are thrown together once all have run.
/// </summary>
public class EventManager<T>
{
    private readonly List<(Action<T> listener, int priority)> _listeners = new();

    public void AddEventListener(Action<T> listener, int priority = 0)
    {
        int index = _listeners.FindIndex(x => x.priority > priority);
        _listeners.Insert(index < 0 ? _listeners.Count : index, (listener, priority));
    }

    public void RemoveEventListener(Action<T> listener)
    {
        int index = _listeners.FindIndex(x => x.listener == listener);
        if (index >= 0) _listeners.RemoveAt(index);
    }

    public void RaiseEvent(T value = default)
    {
        List<Exception> errors = null;
        // A copy, so listeners may add or remove listeners while the event runs.
        foreach (var (listener, _) in _listeners.ToArray())
        {
            try { listener(value); }
            catch (Exception e) { (errors ??= new List<Exception>()).Add(e); }
        }
        if (errors != null) throw errors.Count == 1 ? errors[0] : new AggregateException(errors);
    }
}
