using System.Text;

namespace zentenix.http.Components.Layout
{
    public class ScrollContainer : HTMLComponent
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="ScrollContainer"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder used to add content.</param>
        /// <param name="config">The <see cref="ScrollConfig"/>.</param>
        /// <param name="attributes">Any additional attributes to apply to the component (DIV).</param>
        public ScrollContainer(StringBuilder stringBuilder, ScrollConfig config,
            ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            switch (config)
            {
                case ScrollConfig.ScrollY_MaxHeight_200:
                    Attributes.AddClass("scroll-y-mh-200");
                    break;
                case ScrollConfig.ScrollY_MaxHeight_400:
                    Attributes.AddClass("scroll-y-mh-400");
                    break;
                case ScrollConfig.ScrollY_MaxHeight_600:
                    Attributes.AddClass("scroll-y-mh-600");
                    break;
            }

            Initialise();
        }
        #endregion

        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "div";
            }
        }

        /// <summary>
        /// Gets whether initialisation should be done by the derived class.
        /// </summary>
        protected override bool DeferredInit
        {
            get
            {
                return true;
            }
        }

        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }
        #endregion

        public enum ScrollConfig
        {
            NoScroll = 0,
            ScrollY_MaxHeight_200 = 1,
            ScrollY_MaxHeight_400 = 2,
            ScrollY_MaxHeight_600 = 3,
            Horizontal = NoScroll, Vertical = ScrollY_MaxHeight_400, VERTICAL = ScrollY_MaxHeight_400, Y = ScrollY_MaxHeight_400
        }
    }
}
