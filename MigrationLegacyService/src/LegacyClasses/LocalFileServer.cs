/*
 * Serializable record of an integer Id with ServerPath and Notes strings.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class LocalFileServer
    {
        public int Id { get; set; }
        public string ServerPath { get; set; }        
        public string Notes { get; set; }        
    }
}
