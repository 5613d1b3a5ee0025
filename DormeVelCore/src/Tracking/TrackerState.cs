namespace DormeVel.Core.Tracking;

/// <summary>Where the tracker's loop stands, raised through <see cref="Tracker.StatusChanged"/>.</summary>
public enum TrackerState
{
    Stopped,
    WaitingForGame,
    Capturing,
    Error,
}

/// <summary>A list of one item, without an array to hold it.</summary>
internal sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
