namespace Rain.Data
{
    /// <summary>
    /// A JSON message with only an op: {"op": ...}.
    /// </summary>
    public class i<T>
    {
        public i(T op)
        {
            this.op = op;
        }

        public T op { get; }
    }
}
