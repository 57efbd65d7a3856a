/*
 * Declares four load outcomes. An unset LoadResult equals Loaded, its first member.
 */
namespace GladiatorManager.Persistence
{
    public enum LoadResult { Loaded, LoadedFromBackup, NoSave, Corrupt }
}
