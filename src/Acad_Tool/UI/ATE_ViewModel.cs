using System.Collections.Generic;

namespace Acad_Tool
{
    // Attribute editor model: edits the given tag/value dictionary in place
    public class ATE_ViewModel
    {
        public Dictionary<string, string> Attributes { get; }

        public ATE_ViewModel(Dictionary<string, string> attributes)
        {
            Attributes = attributes;
        }
    }
}
