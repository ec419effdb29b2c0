/*
 * One hypermedia link: a relation such as self and an absolute URL.
 */
using System;

namespace NORSATEC.StateModels
{
    public class Link
    {
        public string Rel { get; set; }
        public Uri Href { get; set; }
    }
}
