namespace Rain.Data
{
    /// <summary>
    /// A JSON message with an op and its source: {"op": ..., "source": ...}.
    /// </summary>
    public class af<T1, T2>
    {
        public af(T1 op, T2 source)
        {
            this.op = op;
            this.source = source;
        }

        public T1 op { get; }

        public T2 source { get; }
    }
}
