/*
 * Contract shared by the builders: endpoint, record cap and product are set as properties, then
 * Build turns parse data into result objects.
 */
using VellaTia.Common;
using System;
using System.Collections.Generic;

namespace VellaTia.Builders
{
    public interface IBuilder<T>
    {
        Uri EnvironmentUri { get; set; }
        int? MaxRecordCount { get; set; }
        string Name { get; }
        ProductInstance ProductInstance { get; set; }
        IEnumerable<Object> Build(ParseData<T> parseData);
       
    }
}
