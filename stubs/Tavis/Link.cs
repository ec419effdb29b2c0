// Stand-in for the Tavis home-document library, which is not served here: only the members that
// HomeController calls. A link names a resource (Relation, Target) and carries its hints.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Tavis
{
    public abstract class Hint
    {
        protected Hint(string name)
        {
            Name = name;
        }

        /// <summary>The hint's key in a JSON home document.</summary>
        public string Name { get; }

        public abstract JToken Content { get; }
    }

    public class Link
    {
        private readonly List<Hint> hints = new List<Hint>();

        public string Relation { get; set; }
        public Uri Target { get; set; }
        public IEnumerable<Hint> Hints => hints;

        public void AddHint(Hint hint)
        {
            hints.Add(hint);
        }

        public void AddHint<T>(Action<T> configure) where T : Hint, new()
        {
            var hint = new T();
            configure(hint);
            hints.Add(hint);
        }
    }
}
