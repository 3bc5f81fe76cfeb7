// Stand-in for nopCommerce: Nop.Services.Orders.CustomValue / CustomValueDisplayLocation / CustomValues
// (custom values of a payment, saved with the order as Order.CustomValuesXml).
// XML form: <CustomValues><CustomValue Name=".." DisplayLocation=".." DisplayToCustomer="..">value</CustomValue>...</CustomValues>.
using System.Xml.Linq;

namespace Nop.Services.Orders;

public partial class CustomValue
{
    public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment,
        bool displayToCustomer = true, string internalName = null)
    {
        Name = name;
        Value = value;
        DisplayLocation = displayLocation;
        DisplayToCustomer = displayToCustomer;
        InternalName = internalName;
    }

    public string Name { get; set; }

    public string Value { get; set; }

    public CustomValueDisplayLocation DisplayLocation { get; set; }

    public bool DisplayToCustomer { get; set; }

    public string InternalName { get; set; }
}

public enum CustomValueDisplayLocation
{
    Payment,
    Receipt
}

public partial class CustomValues : List<CustomValue>
{
    /// <summary>The value with the name (case-insensitive).</summary>
    public virtual bool TryGetValue(string name, out CustomValue customValue)
    {
        customValue = this.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.InvariantCultureIgnoreCase));

        return customValue != null;
    }

    /// <summary>Text of the value with the name; setting it replaces the text or adds a payment value.</summary>
    public virtual string this[string name]
    {
        get => TryGetValue(name, out var customValue) ? customValue.Value : null;
        set
        {
            if (TryGetValue(name, out var customValue))
                customValue.Value = value;
            else
                Add(new CustomValue(name, value));
        }
    }

    public virtual string SerializeToXml()
    {
        if (!this.Any())
            return null;

        return new XElement("CustomValues", this.Select(value => new XElement("CustomValue",
            new XAttribute("Name", value.Name ?? string.Empty),
            new XAttribute("DisplayLocation", value.DisplayLocation),
            new XAttribute("DisplayToCustomer", value.DisplayToCustomer),
            value.Value ?? string.Empty))).ToString(SaveOptions.DisableFormatting);
    }

    public virtual void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
    {
        Clear();
        if (string.IsNullOrWhiteSpace(customValuesXml))
            return;

        foreach (var element in XElement.Parse(customValuesXml).Elements("CustomValue"))
        {
            var displayToCustomer = (bool?)element.Attribute("DisplayToCustomer") ?? true;
            if (displayToCustomerOnly && !displayToCustomer)
                continue;

            Add(new CustomValue((string)element.Attribute("Name"), element.Value,
                Enum.TryParse<CustomValueDisplayLocation>((string)element.Attribute("DisplayLocation"), out var location) ? location : CustomValueDisplayLocation.Payment,
                displayToCustomer));
        }
    }
}
