/*
 * Wraps a failed query in an exception with a fixed message. The original exception is kept as
 * InnerException, and the SQL text and optional parameters are stored as settable strings. The
 * Jqdt ordering path raises it with the request's ordering text in the SQL text slot.
 */
using System;
using System.Runtime.Serialization;

namespace PeachEntityFramework;

[Serializable]
public class PeachSqlException : Exception
{
    public PeachSqlException()
    {
    }

    public PeachSqlException(Exception inner, string sqltext) : base("The query executed has failed, see inner exception",
        inner)
    {
        SQLText = sqltext;
    }

    public PeachSqlException(Exception inner, string sqltext, string sqlparameters) : base(
        "The query executed has failed, see inner exception", inner)
    {
        SQLText = sqltext;
        SQLParameters = sqlparameters;
    }

    protected PeachSqlException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public string SQLText { get; set; }

    public string SQLParameters { get; set; }
}
