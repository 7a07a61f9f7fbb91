/*
 * A pane div that opens at construction with Bootstrap's fading tab-pane classes, plus "show
 * active" when active. An ID is mandatory because aria-labelledby points at the ID plus "-tab",
 * which is the ID TabItem gives preloaded tab links.
 */
using System.Text;

namespace zentenix.http.Components.Bootstrap.Tabs
{
    public class TabPane : DivDeferred
    {
        public TabPane(StringBuilder stringBuilder, bool active=false, ComponentAttributes attributes = null) : base(stringBuilder,attributes)
        {
            if (string.IsNullOrWhiteSpace(Attributes.ID))
            {
                // A missing or whitespace ID throws here, before any class is added.
                throw new System.NullReferenceException("TabPane ID must be defined.");
            }

            Attributes.AddClass("tab-pane fade");
            if (active)
            {
                Attributes.AddClass("show active");
            }

            Attributes.AddCustomAttribute("role", "tabpanel");            
            Attributes.AddCustomAttribute("aria-labelledby", Attributes.ID + "-tab");
            Initialise();
        }
    }
}
