namespace DiskCloner
{
    public static partial class Program
    {
    }
}
