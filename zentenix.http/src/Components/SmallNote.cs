/*
 * A small element with the text-muted class, plus d-block unless it is constructed with block set
 * to false. Both constructors set their fields and then initialise, so the opening tag is written
 * before the constructor returns, e.g. <small class="text-muted d-block" >. The classes added in
 * SetProperties join any passed in, without duplicates.
 */
using System.Text;

namespace zentenix.http.Components
{
    public class SmallNote : HTMLComponent
    {
        public override string ComponentTag
        {
            get
            {
                return "small";
            }
        }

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

        private bool Block = true;

        public SmallNote(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
            this.Initialise();
        }

        public SmallNote(StringBuilder stringBuilder, bool block, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
            this.Block = block;
 
            this.Initialise();
        }

        protected override void SetProperties()
        {
            base.SetProperties();

            this.Attributes.AddClass("text-muted");
            if (Block)
                this.Attributes.AddClass("d-block");
        }
    }
}
