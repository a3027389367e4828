// Stand-in for the phone's XAML reader: reads the XAML embedded in the app onto its component,
// handling what App.xaml and MainPage.xaml use and nothing more.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class Xaml
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// Reads "/Assembly;component/File.xaml" onto the component.
        /// </summary>
        internal static void Load(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            Fill(component, XElement.Load(Assembly.Load(parts[0]).GetManifestResourceStream(parts[1])), component);
        }

        /// <summary>
        /// The class named by the x:Class of a XAML file in the app's assembly.
        /// </summary>
        internal static Type ClassOf(Uri page)
        {
            Assembly app = Application.Current.GetType().Assembly;
            XElement root = XElement.Load(app.GetManifestResourceStream(page.OriginalString.TrimStart('/')));
            return app.GetType((string)root.Attribute(X + "Class"), true);
        }

        internal static object Coerce(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type == typeof(ImageSource))
                return new BitmapImage(new Uri((string)value, UriKind.Relative));
            if (type.IsEnum)
                return Enum.Parse(type, (string)value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static Type TypeOf(XName name)
        {
            string local = name.LocalName.Split('.')[0];
            if (name.NamespaceName == Presentation)
                return typeof(Control).Assembly.GetType("System.Windows.Controls." + local, true);
            Match clr = Regex.Match(name.NamespaceName, "^clr-namespace:(.+);assembly=(.+)$");
            string full = clr.Groups[1].Value + "." + local;
            return Type.GetType(full + ", " + clr.Groups[2].Value)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).First(t => t != null);
        }

        static object Create(XElement element, object component)
        {
            Type type = TypeOf(element.Name);
            if (type == typeof(DataTemplate))
            {
                XElement content = element.Elements().Single();
                return new DataTemplate { LoadContent = () => (FrameworkElement)Create(content, component) };
            }
            object created = Activator.CreateInstance(type);
            Fill(created, element, component);
            return created;
        }

        /// <summary>
        /// Sets the element's attributes (names, events wired to the component's methods, bindings,
        /// values) and children (property elements, attached properties, content) on target.
        /// </summary>
        static void Fill(object target, XElement element, object component)
        {
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace == X && name != "Name")
                    continue;
                EventInfo ev = type.GetEvent(name);
                PropertyInfo property = type.GetProperty(name);
                // Only {Binding}, {Binding Path} and either one followed by
                // Converter={StaticResource Key} are recognized; any other markup extension, such
                // as a bare {StaticResource Key}, falls through to the plain-value branch as
                // literal text, where the SDK's reader would resolve it.
                Match binding = Regex.Match(attribute.Value, @"^\{Binding ?(\w*)(?:, Converter=\{StaticResource (\w+)\})?\}$");
                if (ev != null)
                    ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, component, attribute.Value));
                else if (binding.Success)
                {
                    var bound = (FrameworkElement)target;
                    bound.Bindings.Add(new Binding
                    {
                        Target = bound,
                        Property = property,
                        Path = binding.Groups[1].Value,
                        Converter = binding.Groups[2].Success ? (IValueConverter)Application.Current.Resources[binding.Groups[2].Value] : null
                    });
                }
                else
                    property.SetValue(target, Coerce(attribute.Value, property.PropertyType));
            }
            foreach (XElement child in element.Elements())
            {
                string[] name = child.Name.LocalName.Split('.');
                if (name.Length == 1)
                {
                    PropertyInfo content = type.GetProperty("Children") ?? type.GetProperty("Items") ?? type.GetProperty("Content");
                    Add(target, content, Create(child, component), null);
                    continue;
                }
                PropertyInfo property = type.GetProperty(name[1]);
                foreach (XElement item in child.Elements())
                {
                    object value = Create(item, component);
                    if (property == null)
                        TypeOf(child.Name).GetMethod("Set" + name[1]).Invoke(null, new[] { target, value });
                    else
                        Add(target, property, value, (string)item.Attribute(X + "Key"));
                }
            }
        }

        static void Add(object target, PropertyInfo property, object value, string key)
        {
            object current = property.GetValue(target);
            if (current is IDictionary dictionary)
                dictionary.Add(key, value);
            else if (current is IList list)
                list.Add(value);
            else
                property.SetValue(target, value);
        }
    }
}
