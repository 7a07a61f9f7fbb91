/*
 * Base class that writes one HTML element straight into a shared StringBuilder. Initialise emits
 * the opening tag and its attributes, the Append methods write content after it, and Dispose
 * writes the closing tag, so a using block brackets the element's content. Subclasses choose the
 * tag and whether the opening tag is written in the constructor or deferred until first use. They
 * hook in through SetProperties, PostInitialise and PreClose. Every Append method initialises
 * first, so content never lands before the opening tag.
 */
using System;
using System.Linq;
using System.Text;
using zentenix.log;

namespace zentenix.http.Components
{
    /// <summary>
    /// Wrapper for HTML components created via StringBuilders
    /// </summary>
    public abstract class HTMLComponent : IHTMLComponent, IDisposable
    {
        protected abstract bool DeferredInit { get; }
        public abstract string ComponentTag { get; }
        protected bool Initialised;
        public abstract bool HasClosingTag { get; }

        protected StringBuilder internalStringBuilder { get; set; }
        public bool Closed { get; protected set; }

        public bool CancelClose { get; set; }

        public ComponentAttributes Attributes { get; set; }

        public HTMLComponent(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        {
            this.internalStringBuilder = stringBuilder;
            this.Attributes = attributes;

            if (this.Attributes == null)
                this.Attributes = new ComponentAttributes();

            // This runs inside the base constructor, before a subclass's constructor body, so
            // non-deferred components can't use values their constructors set. Deferred components
            // set their fields and then call Initialise themselves or wait for the first Append or
            // Dispose.
            if (!this.DeferredInit)
                this.Initialise(); 
        }

        public void SetStringBuilder(StringBuilder builder, bool migrateExistingData = true)
        {
            // The whole text of the old builder is appended to the new one, not only this
            // element's part. Before initialisation nothing is copied.
            if (this.Initialised && migrateExistingData && this.internalStringBuilder != null)
                builder.Append(this.internalStringBuilder.ToString());

            this.internalStringBuilder = builder;
        }

        protected virtual void PreInitialise()
        {
            if (Initialised)
                throw new InvalidOperationException("PreInitialise cannot be called after a component has been initialised.");
        }

        public virtual void Initialise()
        {
            if (Initialised)
                return;

            if (this.internalStringBuilder == null)
                throw new NullReferenceException("Internal StringBuilder has not been initialised.");

            PreInitialise();

            // Order matters here. SetProperties runs after "<tag" and before the attributes are
            // written, so it can still add attributes or, as HeaderText does, append text straight
            // after the tag name. E.g. a div with class "row" produces <div class="row" >.
            internalStringBuilder.Append("<" + ComponentTag);

            SetProperties();

            internalStringBuilder.Append(" ");

            if (Attributes != null)
                Attributes.GetAttributes(internalStringBuilder);

            if (this.HasClosingTag)
                internalStringBuilder.Append(">");
            else
                internalStringBuilder.Append(" />");


            // Set before PostInitialise, so content that hook writes through Append doesn't start
            // initialisation again.
            Initialised = true;

            PostInitialise();
        }

        protected virtual void PostInitialise()
        {
        }

        protected virtual void PreClose()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A component never given content still gets its opening tag here, unless CancelClose
            // is set.
            if (!CancelClose && !Initialised)
                Initialise();

            if (!CancelClose && !Closed)
            {
                if (HasClosingTag)
                {
                    PreClose();

                    // PreClose may write its own closing tag and set Closed, as HeaderText does,
                    // and that suppresses this generic one.
                    if (!Closed)
                        internalStringBuilder.Append("</" + ComponentTag + ">");
                }
            }

            // Marked closed even when CancelClose skipped the tag, so a second Dispose writes
            // nothing.
            Closed = true;
        }

        protected virtual void SetProperties()
        {         
        }

        public void Append(string value)
        {
            if (!Initialised)
                Initialise();

            internalStringBuilder.Append(value);
        }

        public void AppendNote(string value)
        {
            if (!Initialised)
                Initialise();

            internalStringBuilder.Append("<span class=\"text-small text-muted d-block\">" + value + "</span>");
        }

        public void AppendNote(string value, object arg0)
        {
            this.AppendNote(string.Format(value, arg0));
        }

        public void AppendNote(string value, params object[] args)
        {
            this.AppendNote(string.Format(value, args));
        }

        public void AppendFormat(string value, object arg0)
        {
            if (!Initialised)
                Initialise();

            internalStringBuilder.AppendFormat(value, arg0);
        }

        public void AppendFormat(string value, params object[] args)
        {
            if (!Initialised)
                Initialise();

            internalStringBuilder.AppendFormat(value, args);
        }

        /// <summary>
        /// Writes an horizontal rule
        /// </summary>
        public void AppendHorizRule()
        {
            this.Append("<hr />");
        }

        /// <summary>
        /// Writes an horizontal rule with large margins
        /// </summary>
        public void AppendHorizRuleLarge()
        {
            this.Append("<hr class=\"mt-4 mb-4\">");
        }

    }
}
