namespace NetFSTools;

/// <summary>
/// Implements a circular indexed queue.
/// </summary>
/// <typeparam name="T">Type of element this list contains</typeparam>
public class CircularQueue<T>
{
    /// <summary>
    /// Capacity is fixed here. A size of zero makes Add fail on the first write.
    /// </summary>
    private readonly T[] __Elements;
    private int __CurrentAddPosition;
    private int __Shift;
    private bool __Shifting;

    /// <summary>
    /// Constructs a FIFO Circular queue of the specified size.
    /// </summary>
    /// <param name="size">Size of the queue</param>
    public CircularQueue(int size)
    {
        __Elements = new T[size];
        __CurrentAddPosition = 0;
        ElementCount = 0;
        __Shift = 0;
        __Shifting = false;
    }

    /// <summary>
    /// Element indexor using the circular indexing and logical index.
    /// </summary>
    /// <param name="index">Index since the start of the first added. When not shifting, this is also the element number</param>
    /// <returns>Element at index</returns>
    public T this[int index]
    {
        get
        {
            // Only the upper bound is checked. Before the queue fills, an index at or above
            // ElementCount but below capacity returns a default slot.
            if ( index >= __Elements.Length )
            {
                throw new IndexOutOfRangeException();
            }

            // Shift is the slot after the newest element once the buffer has wrapped, so logical
            // index 0 is the oldest element. Example: capacity 4 after 6 adds gives shift 2, and
            // index 0 reads slot 2.
            var actual = (index + __Shift) % __Elements.Length;
            return __Elements[actual];
        }
    }

    /// <summary>
    /// Gets the number of elements in the queue.
    /// </summary>
    public int ElementCount { get; private set; }

    /// <summary>
    /// Gets the capacity of elements in the queue.
    /// </summary>
    public int Capacity => __Elements.Length;

    /// <summary>
    /// Fills the queue with an initial default element.
    /// </summary>
    /// <param name="defElement">Default element</param>
    public void Fill( T defElement )
    {
        // This runs Add once per slot, so a queue that was empty ends up full. A queue already
        // holding items has its oldest entries overwritten and its shift advanced.
        for ( var x = 0; x < __Elements.Length; x++ )
        {
            Add( defElement );
        }
    }

    /// <summary>
    /// Adds a new element to the queue
    /// </summary>
    /// <param name="value">Value of the element</param>
    public void Add( T value )
    {
        __Elements[__CurrentAddPosition] = value;
        __CurrentAddPosition++;

        // ElementCount stops at capacity, because later adds overwrite the oldest slot.
        if ( ElementCount < __Elements.Length )
        {
            ElementCount++;
        }

        if ( __CurrentAddPosition >= __Elements.Length )
        {
            __CurrentAddPosition = 0;
            __Shifting = true;
        }

        // Shifting stays true after the first wrap, so from then on every add moves the logical
        // start to the slot that will be overwritten next.
        if ( __Shifting )
        {
            __Shift = __CurrentAddPosition;
        }
    }
}
