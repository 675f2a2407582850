/*
 * Response shape for a DataTables server-side request; the lower-case property names match the
 * fields the client reads.
 */
using System.Collections;

namespace PeachEntityFramework.JQueryDataTables;

public class Result
{
    public Result()
    {
    }

    public int draw { get; set; }
    public int recordsFiltered { get; set; }
    public int recordsTotal { get; set; }
    public IEnumerable data { get; set; }
}
