// Stand-in for the Tavis home-document library: the hints that HomeController adds to its links.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Tavis.IANA
{
    /// <summary>The methods a resource allows, written as a list.</summary>
    public class AllowHint : Hint
    {
        private readonly List<HttpMethod> methods = new List<HttpMethod>();

        public AllowHint() : base("allow") { }

        public void AddMethod(HttpMethod method)
        {
            methods.Add(method);
        }

        public override JToken Content => new JArray(methods.Select(m => m.Method));
    }

    public abstract class MediaTypeHint : Hint
    {
        protected readonly List<string> MediaTypes = new List<string>();

        protected MediaTypeHint(string name) : base(name) { }

        public void AddMediaType(string mediaType)
        {
            MediaTypes.Add(mediaType);
        }
    }

    /// <summary>The representations a resource answers with, keyed by media type.</summary>
    public class FormatsHint : MediaTypeHint
    {
        public FormatsHint() : base("formats") { }

        public override JToken Content => new JObject(MediaTypes.Select(t => new JProperty(t, new JObject())));
    }

    /// <summary>The body types a POST to the resource accepts, written as a list.</summary>
    public class AcceptPostHint : MediaTypeHint
    {
        public AcceptPostHint() : base("accept-post") { }

        public override JToken Content => new JArray(MediaTypes);
    }
}
