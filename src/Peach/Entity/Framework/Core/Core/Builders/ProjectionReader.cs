/*
 * Wraps a data reader and projector in a SqlEnumerator and exposes them as a sequence that can be
 * enumerated only once. GetEnumerator hands the enumerator out and clears the field, so a second
 * call throws, and Dispose only disposes an enumerator that was never handed out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using PeachEntityFramework;

namespace Peach.Entity.Framework.Core.Core.Builders;

public class ProjectionReader<T> : IEnumerable<T>, IEnumerable, IDisposable
{
    SqlEnumerator<T>? enumerator;

    public DbConnection? Connection { get; }

    public ProjectionReader(
        DbDataReader reader, 
        DbConnection? connection,
        DbTransaction? transaction, 
        ILog? log,
        Func<DbDataReader, T> projector)
    {
        Connection = connection;
        enumerator = new SqlEnumerator<T>(reader, connection, transaction, log,  projector);
    }

    public IEnumerator<T> GetEnumerator()
    {
        var e = enumerator;
        if (e is null)
        {
            throw new InvalidOperationException("Cannot enumerate more than once");
        }
        // Clearing the field passes ownership of the enumerator to the caller, so disposing this
        // reader afterwards no longer touches it.
        enumerator = null;
        return e;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    void IDisposable.Dispose()
    {
        if (enumerator != null)
        {
            enumerator.Dispose();
            enumerator = null;
        }
    }
}
