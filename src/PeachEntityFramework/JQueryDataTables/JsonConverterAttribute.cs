/*
 * An empty internal attribute with no members or data.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeachEntityFramework.JQueryDataTables;

internal class JsonConverterAttribute : Attribute
{
}
