/*
 * Holds one model's reference, its alternative references, its family and its display names in
 * French, English and German. The constructor copies the alternative references into a new list
 * owned by this object. Later changes to the sequence passed in therefore do not affect it.
 */
using System;
using System.Collections.Generic;


namespace TlcConnector
{
    public class ModelReferenceInformation
    {
        public ModelReferenceInformation(String reference, IEnumerable<String> alternativeReferences, String family, String nameFr, String nameEn, String nameDe)
        {
            Reference = reference;
            AlternativeReferences = new List<String>();
            foreach (String alternativeReference in alternativeReferences)
            {
                AlternativeReferences.Add(alternativeReference);
            }
            Family = family;
            NameFr = nameFr;
            NameEn = nameEn;
            NameDe = nameDe;
        }

        public String Reference { get; set; }

        public List<String> AlternativeReferences { get; set; }

        public String Family { get; set; }

        public String NameFr { get; set; }

        public String NameEn { get; set; }

        public String NameDe { get; set; }
    }
}
