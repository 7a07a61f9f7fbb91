using System.Text;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// Represents a basic container defined with a bounding box declared as a flex container type.
    /// </summary>
    public class Flex : DivDeferred
    {
        /// <summary>
        /// An enumerator that represents the available content justification options.
        /// </summary>
        /// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#justify-content"/>
        public enum FlexContentJustification
        {
            Start,
            End,
            Center,
            Between,
            Around,
            Left = Start, Flex_Justify_End = End, Flex_Justify_Center = Center,
        }
        /// <summary>
        /// An enumerator that represents the available flexbox direction options.
        /// </summary>
        /// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#direction"/>
        public enum FlexDirection
        {
            Row,
            RowReverse,
            Column,
            ColumnReverse,
            SmallRow,
            SmallRowReverse,
            SmallColumn,
            SmallColumnReverse,
            MediumRow,
            MediumRowReverse,
            MediumColumn,
            MediumColumnReverse,
            LargeRow,
            LargeRowReverse,
            LargeColumn,
            LargeColumnReverse,
            ExtraLargeRow,
            ExtraLargeRowReverse,
            ExtraLargeColumn,
            ExtraLargeColumnReverse,
            Flex_Column = Column,
        }
        /// <summary>
        /// An enumerator that represents the available item alignment options.
        /// </summary>
        /// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#align-items"/>
        public enum FlexItemAlignment
        {
            Start,
            End,
            Center,
            Baseline,
            Stretch,
            Flex_Align_Center = Center,
        }

        /// <summary>
        /// A class containing the layout configuration of a <see cref="Flex"/> container.
        /// </summary>
        public class FlexConfiguration
        {
            /// <summary>
            /// One of the <see cref="FlexContentJustification"/> enumeration values describing the intended justification for the content.
            /// </summary>
            public FlexContentJustification Justification;
            /// <summary>
            /// One of the <see cref="FlexItemAlignment"/> enumeration values describing the intended horizontal positioning for the flex container.
            /// </summary>
            public FlexItemAlignment Alignment;
            /// <summary>
            /// One of the <see cref="FlexDirection"/> enumeration values describing the required direction orientation and display breakpoint. By default, the component will render for all sizes with a basic row orientation.
            /// </summary>
            public FlexDirection Direction;
        }

        /// <summary>
        /// With a new configuration every value is the first enum member: Start, Start and Row.
        /// </summary>
        public FlexConfiguration Configuration = new FlexConfiguration();
		
		/// <summary>
		/// Initialises a new <see cref="Flex"/> class that represents a basic container defined with a bounding box declared as a flex container type.
		/// </summary>
		/// <param name="stringBuilder">The working memory buffer to keep track of memory usage.</param>
		/// <param name="attributes">An optional collection of attributes to be applied to the component.</param>
		/// <remarks>To further customise flex container after initialising, <see cref="Configuration"/> property setters. Default container behaves as <see cref="FlexContentJustification.Start"/>, <see cref="FlexItemAlignment.Start"/>, <see cref="FlexDirection.Row"/>. </remarks>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/"/>"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#justify-content"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#align-items"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#direction"/>
		public Flex(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
        }
		
		/// <summary>
		/// Initialises a new <see cref="Flex"/> class that represents a basic container defined with a bounding box declared as a flex container type.
		/// </summary>
		/// <param name="stringBuilder">The working memory buffer to keep track of memory usage.</param>
		/// <param name="justification">One of the <see cref="FlexContentJustification"/> enumeration values describing the intended justification for the content.</param>
		/// <param name="alignment">One of the <see cref="FlexItemAlignment"/> enumeration values describing the intended horizontal positioning for the flex container.</param>
		/// <param name="attributes">An optional collection of attributes to be applied to the component.</param>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/"/>"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#justify-content"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#align-items"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#direction"/>
		public Flex(StringBuilder stringBuilder, FlexContentJustification justification, FlexItemAlignment alignment = FlexItemAlignment.Start, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			// Direction keeps its default value of Row.
			Configuration.Justification = justification;
			Configuration.Alignment = alignment;
			// Initialising here writes the opening tag, so changes to Configuration made after
			// construction have no effect.
			Initialise();
		}
		
		/// <summary>
		/// Initialises a new <see cref="Flex"/> class that represents a basic container defined with a bounding box declared as a flex container type.
		/// </summary>
		/// <param name="stringBuilder">The working memory buffer to keep track of memory usage.</param>
		/// <param name="configuration">A <see cref="FlexConfiguration"/> object containing values describing the intended layout behaviour of the flex container.</param>
		/// <param name="attributes">An optional collection of attributes to be applied to the component.</param>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/"/>"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#justify-content"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#align-items"/>
		/// <seealso href="https://getbootstrap.com/docs/4.5/utilities/flex/#direction"/>
		public Flex(StringBuilder stringBuilder, FlexConfiguration configuration, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			Configuration = configuration;
			// The configuration passed in is used as given and is read here without a null check.
			Initialise();
		}

		protected override void SetProperties()
		{
			base.SetProperties();

			// basic settings
			Attributes.AddClass("d-flex");

			// justification
			switch (Configuration.Justification)
			{
				case FlexContentJustification.Start:
					Attributes.AddClass("justify-content-start");
					break;
				case FlexContentJustification.End:
					Attributes.AddClass("justify-content-end");
					break;
				case FlexContentJustification.Center:
					Attributes.AddClass("justify-content-center");
					break;
				case FlexContentJustification.Between:
					Attributes.AddClass("justify-content-between");
					break;
				case FlexContentJustification.Around:
					Attributes.AddClass("justify-content-around");
					break;
				default:
					break;
			}

			// alignment
			switch (Configuration.Alignment)
			{
				case FlexItemAlignment.Start:
					Attributes.AddClass("align-items-start");
					break;
				case FlexItemAlignment.End:
					Attributes.AddClass("align-items-end");
					break;
				case FlexItemAlignment.Center:
					Attributes.AddClass("align-items-center");
					break;
				case FlexItemAlignment.Baseline:
					Attributes.AddClass("align-items-baseline");
					break;
				case FlexItemAlignment.Stretch:
					Attributes.AddClass("align-items-stretch");
					break;
				default:
					break;
			}

			// direction
			switch (Configuration.Direction)
			{
				// Values outside the enum add no direction class.
				default:
					break;
				case FlexDirection.Row:
					this.Attributes.AddClass("flex-row");
					break;
				case FlexDirection.RowReverse:
					this.Attributes.AddClass("flex-row-reverse");
					break;
				case FlexDirection.Column:
					this.Attributes.AddClass("flex-column");
					break;
				case FlexDirection.ColumnReverse:
					this.Attributes.AddClass("flex-column-reverse");
					break;
				case FlexDirection.SmallRow:
					this.Attributes.AddClass("flex-sm-row");
					break;
				case FlexDirection.SmallRowReverse:
					this.Attributes.AddClass("flex-sm-row-reverse");
					break;
				case FlexDirection.SmallColumn:
					this.Attributes.AddClass("flex-sm-column");
					break;
				case FlexDirection.SmallColumnReverse:
					this.Attributes.AddClass("flex-sm-column-reverse");
					break;
				case FlexDirection.MediumRow:
					this.Attributes.AddClass("flex-md-row");
					break;
				case FlexDirection.MediumRowReverse:
					this.Attributes.AddClass("flex-md-row-reverse");
					break;
				case FlexDirection.MediumColumn:
					this.Attributes.AddClass("flex-md-column");
					break;
				case FlexDirection.MediumColumnReverse:
					this.Attributes.AddClass("flex-md-column-reverse");
					break;
				case FlexDirection.LargeRow:
					this.Attributes.AddClass("flex-lg-row");
					break;
				case FlexDirection.LargeRowReverse:
					this.Attributes.AddClass("flex-lg-row-reverse");
					break;
				case FlexDirection.LargeColumn:
					this.Attributes.AddClass("flex-lg-column");
					break;
				case FlexDirection.LargeColumnReverse:
					this.Attributes.AddClass("flex-lg-column-reverse");
					break;
				case FlexDirection.ExtraLargeRow:
					this.Attributes.AddClass("flex-xl-row");
					break;
				case FlexDirection.ExtraLargeRowReverse:
					this.Attributes.AddClass("flex-xl-row-reverse");
					break;
				case FlexDirection.ExtraLargeColumn:
					this.Attributes.AddClass("flex-xl-column");
					break;
				case FlexDirection.ExtraLargeColumnReverse:
					this.Attributes.AddClass("flex-xl-column-reverse");
					break;
			}
		}
	}
}
