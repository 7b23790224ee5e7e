/*
 * A relationship record and a comparer that treats two records as equal when both Id and Type
 * match.
 */
using System;
using System.Collections.Generic;

namespace ToolControlService.Web_Service
{
    public class ApiRelationship
    {
        public int Id { get; set; }
        public string Type { get; set; }
    }

    public class ApiRelationshipComparer : IEqualityComparer<ApiRelationship>
    {
        public bool Equals(ApiRelationship x, ApiRelationship y)
        {
            return x.Id == y.Id && x.Type == y.Type;
        }

        public int GetHashCode(ApiRelationship obj)
        {
            // Id 1 with Type "2x" and Id 12 with Type "x" both hash "12x", but Equals still tells
            // them apart.
            return (obj.Id.ToString() + obj.Type).GetHashCode();
        }
    }
}
