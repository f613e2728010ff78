// Stand-in for TWUIFramework's language component (vendor UI library): it names the product and
// string tables a form would be translated with; translation is a host feature, so the text stays.
using System.ComponentModel;

namespace TWUIFramework.Controls
{
    public class TwLanguageComponent : Component
    {
        public TwLanguageComponent(IContainer container)
        {
            container.Add(this);
        }

        public TwLanguage.RegistryLanguageProductId RegistryId { get; set; }
        public string[] TranslationStringsTypes { get; set; }
    }
}

namespace TwLanguage
{
    public enum RegistryLanguageProductId
    {
        lannenor,
        Utilities
    }
}
