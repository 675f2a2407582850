
/*
 * Declares update operations for whole entities or named properties, plus BeginUpdate and
 * EndUpdate.
 */
namespace PeachEntityFramework.Core.Helpers
{
    public interface IUpdateHelper<T>
    {
      void Update(params T[] entities);
      void UpdatePartial(T[] entities, string[] properties);
      IUpdateHelper<T> BeginUpdate(params T[] entities);
      void EndUpdate();
    }
}
