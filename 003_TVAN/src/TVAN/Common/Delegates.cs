namespace TVAN.Common
{
    // Represents a function.
    public delegate T Function<T>();
}
