/*
 * Plain data holder for a trigger's name, parent table and SQL definition.
 */
namespace Peach.Entity.Framework.Core.Core;

public class Trigger
{
    public string Name { get; set; }
    public string ParentTableName { get; set; }
    public string Definition { get; set; }
}
