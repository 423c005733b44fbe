/*
 * Three-valued result used by the Tri code: Ok, Bad or Wait.
 */
namespace DiskCloner.Tri
{
    public enum TriState { Ok, Bad, Wait }
}
