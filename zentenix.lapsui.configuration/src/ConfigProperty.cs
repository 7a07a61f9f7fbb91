/*
 * Provides typed, cached configuration values that record whether they have been set and check
 * themselves on each assignment. ConfigProperty holds a default, a current value and a HasValue
 * flag. Setting Value marks it as set and calls the virtual Validate, which the number and date
 * types override to clamp into a minimum and maximum. ConfigAttr carries a name for marking
 * fields.
 */
using zentenix.system;
using System;

namespace zentenix.lapsui.configuration
{
    class ConfigAttr : Attribute
    {
        public string Name;

        public ConfigAttr(string name)
        {
            Name = name;
        }
    }

    class ConfigProperty<T>
    {
        protected T _value;

        public T DefaultValue { get; protected set; }

        public bool HasValue { get; protected set; }

        public T Value
        {
            get => _value;
            // HasValue is set before Validate runs, because the overrides skip checking while it
            // is false. When an override clamps by assigning Value, this setter runs again with
            // the in-range value, and that second check passes and ends the recursion.
            set
            {
                HasValue = true;
                _value = value;
                Validate();
            }
        }

        public ConfigProperty(T defaultValue)
        {
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// Changes only the default; the current value and HasValue stay as they are.
        /// </summary>
        public void SetDefault(T newDefault)
        {
            DefaultValue = newDefault;
        }

        /// <summary>
        /// Throws so that a property object put directly into a string fails at once; callers
        /// format Value instead.
        /// </summary>
        public override string ToString()
        {
            throw new AccessViolationException("Call to Configuration Property's ToString method not allowed.");
        }

        public virtual void Validate()
        {
            // do nothing
        }

        /// <summary>
        /// Sets the value without calling Validate, so a default outside the range is not clamped.
        /// </summary>
        public void SetToDefault()
        {
            _value = DefaultValue;
            HasValue = true;
        }
    }

    abstract class ConstrainedConfigProperty<T> : ConfigProperty<T>
    {
        public T MinValue { get; protected set; }

        public T MaxValue { get; protected set; }

        public ConstrainedConfigProperty(T defaultValue, T minValue, T maxValue) : base(defaultValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public void SetMinimumAndMaximum(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }

    class BooleanConfigProperty : ConfigProperty<bool>
    {
        public BooleanConfigProperty(bool defaultValue = false) : base(defaultValue)
        {
        }
    }

    class EnumConfigProperty<T> : ConfigProperty<T> where T : Enum
    {
        public EnumConfigProperty(T defaultValue) : base(defaultValue)
        {
        }

        public override void Validate()
        {
            base.Validate();

            if (!HasValue)
            {
                return;   // nothing to validate
            }
        }
    }

    class StringConfigProperty : ConfigProperty<string>
    {
        public StringConfigProperty(string defaultValue) : base(defaultValue)
        {
            _value = null;
        }

        public override void Validate()
        {
            // string values are not limited
        }
    }

    class Int32ConfigProperty : ConstrainedConfigProperty<int>
    {
        /// <summary>
        /// HasValue stays false after construction, so Validate does not treat the -1 held here as
        /// a set value.
        /// </summary>
        public Int32ConfigProperty(int defaultValue, int min = int.MinValue, int max = int.MaxValue) :
            base(defaultValue, min, max)
        {
            _value = -1;
        }

        public override void Validate()
        {
            if (!HasValue)
            {
                return;   // nothing to validate
            }

            // Example: with range 1 to 256, assigning 0 sets Value to 1 and assigning 300 sets it
            // to 256.
            if (Value < MinValue)
            {
                Value = MinValue;
            }
            else if (Value > MaxValue)
            {
                Value = MaxValue;
            }
        }
    }

    class Int64ConfigProperty : ConstrainedConfigProperty<long>
    {
        public Int64ConfigProperty(long defaultValue, long minValue = long.MinValue, long maxValue = long.MaxValue) :
            base(defaultValue, minValue, maxValue)
        {
            _value = -1;
        }

        public override void Validate()
        {
            if (!HasValue)
            {
                return;   // nothing to validate
            }

            if (Value < MinValue)
            {
                Value = MinValue;
            }
            else if (Value > MaxValue)
            {
                Value = MaxValue;
            }
        }
    }


    class DateTimeConfigProperty : ConstrainedConfigProperty<DateTime>
    {
        public DateTimeConfigProperty(DateTime defaultValue, DateTime minValue, DateTime maxValue) :
            base(defaultValue, minValue, maxValue)
        {
            _value = DateTime.MinValue;
        }

        public DateTimeConfigProperty(DateTime defaultValue) : base(defaultValue, DateTime.MinValue, DateTime.MaxValue)
        {
            _value = DateTime.MinValue;
        }

        /// <summary>
        /// Goes through the Value setter, so the date is marked as set and clamped to the range.
        /// </summary>
        public void FromTicks(long ticks)
        {
            Value = new DateTime(ticks);
        }

        /// <summary>
        /// Returns -1 while no value is set, a tick count a DateTime never has.
        /// </summary>
        public long ToTicks()
        {
            if (!HasValue)
            {
                return -1;
            }

            return Value.Ticks;
        }

        public override void Validate()
        {
            if (!HasValue)
            {
                return;   // nothing to validate
            }

            if (Value < MinValue)
            {
                Value = MinValue;
            }
            else if (Value > MaxValue)
            {
                Value = MaxValue;
            }
        }
    }
}
