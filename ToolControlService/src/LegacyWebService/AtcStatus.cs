/*
 * Data contract for a status entry identified by Index, with one name string each for English,
 * German, Spanish, French, Italian and Portuguese. Nothing here falls back from one language to
 * another, so any single name may be null.
 */
using System;
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcStatus : IExtensibleDataObject{
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public string EnglishName { get; set; }

        [DataMember]
        public string GermanName { get; set; }

        [DataMember]
        public string SpanishName { get; set; }

        [DataMember]
        public string FrenchName { get; set; }

        [DataMember]
        public string ItalianName { get; set; }

        [DataMember]
        public string PortugueseName { get; set; }
        #endregion
    }
}
