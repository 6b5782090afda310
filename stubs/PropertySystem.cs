// Stand-in for Paint.NET's property system and IndirectUI: properties with values, and the
// controls that the configuration dialog shows for them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem
{
    public abstract class Property
    {
        protected Property(object name, object defaultValue)
        {
            Name = name.ToString();
            Value = defaultValue;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class StringProperty : Property
    {
        public StringProperty(object name, string defaultValue)
            : base(name, defaultValue)
        {
        }
    }

    public class BooleanProperty : Property
    {
        public BooleanProperty(object name, bool defaultValue)
            : base(name, defaultValue)
        {
        }

        public new bool Value
        {
            get { return (bool)base.Value; }
            set { base.Value = value; }
        }
    }

    public class StaticListChoiceProperty : Property
    {
        public StaticListChoiceProperty(object name, object[] valueChoices, int defaultChoiceIndex)
            : base(name, valueChoices[defaultChoiceIndex])
        {
            ValueChoices = valueChoices;
        }

        public object[] ValueChoices { get; }

        public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool sortByName)
        {
            object[] choices = Enum.GetValues(typeof(TEnum)).Cast<object>().ToArray();
            if (sortByName)
            {
                choices = choices.OrderBy(choice => choice.ToString(), StringComparer.Ordinal).ToArray();
            }

            return new StaticListChoiceProperty(name, choices, Array.IndexOf(choices, defaultValue));
        }
    }

    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> properties;

        public PropertyCollection(IEnumerable<Property> properties)
        {
            this.properties = properties.ToList();
        }

        public Property this[object propertyName]
        {
            get { return properties.Single(p => p.Name == propertyName.ToString()); }
        }

        public T GetProperty<T>(object propertyName) where T : Property
        {
            return (T)this[propertyName];
        }

        public IEnumerator<Property> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace PaintDotNet.IndirectUI
{
    using PaintDotNet.PropertySystem;

    public enum ControlInfoPropertyNames
    {
        WindowTitle,
        WindowHelpContentType,
        WindowHelpContent,
        DisplayName,
        Description,
        ShowHeaderLine,
        SliderLargeChange
    }

    public enum PropertyControlType
    {
        TextBox,
        CheckBox,
        DropDown,
        Label
    }

    public enum WindowHelpContentType
    {
        None,
        CustomViaCallback
    }

    /// <summary>The dialog's panel: one control a property, in the properties' order.</summary>
    public class ControlInfo
    {
        public ControlInfo(PropertyCollection props)
        {
            Controls = props.Select(p => new PropertyControlInfo(p)).ToList();
        }

        public List<PropertyControlInfo> Controls { get; }

        public PropertyControlInfo FindControlForPropertyName(object propertyName)
        {
            return Controls.Single(c => c.Property.Name == propertyName.ToString());
        }

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlValueName, object newValue)
        {
            FindControlForPropertyName(propertyName).ControlValues[controlValueName] = newValue;
        }

        public void SetPropertyControlType(object propertyName, PropertyControlType newControlType)
        {
            FindControlForPropertyName(propertyName).ControlType = newControlType;
        }
    }

    public class PropertyControlInfo
    {
        public PropertyControlInfo(Property property)
        {
            Property = property;
            ControlType = property is StaticListChoiceProperty ? PropertyControlType.DropDown
                : property is BooleanProperty ? PropertyControlType.CheckBox
                : PropertyControlType.TextBox;
            ControlValues[ControlInfoPropertyNames.DisplayName] = property.Name;
        }

        public Property Property { get; }

        public PropertyControlType ControlType { get; set; }

        public Dictionary<ControlInfoPropertyNames, object> ControlValues { get; } = new Dictionary<ControlInfoPropertyNames, object>();

        public Dictionary<object, string> ValueDisplayNames { get; } = new Dictionary<object, string>();

        public void SetValueDisplayName(object value, string displayName)
        {
            ValueDisplayNames[value] = displayName;
        }
    }
}
