// Stand-in for the Tavis home-document library: the home document and the content that writes it
// as JSON home, each resource under its relation with its href (href-template when the target holds
// a {...} template) and its hints.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Tavis.Home
{
    public class HomeDocument
    {
        private readonly List<Link> resources = new List<Link>();

        public IEnumerable<Link> Resources => resources;

        public void AddResource(Link link)
        {
            resources.Add(link);
        }
    }

    public class HomeContent : StringContent
    {
        public const string MediaType = "application/json-home";

        public HomeContent(HomeDocument document) : base(write(document), Encoding.UTF8, MediaType) { }

        private static string write(HomeDocument document)
        {
            var resources = new JObject();
            foreach (var link in document.Resources)
            {
                var target = link.Target.OriginalString;
                resources[link.Relation] = new JObject(
                    new JProperty(target.Contains("{") ? "href-template" : "href", target),
                    new JProperty("hints", new JObject(link.Hints.Select(h => new JProperty(h.Name, h.Content)))));
            }
            return new JObject(new JProperty("resources", resources)).ToString();
        }
    }
}
