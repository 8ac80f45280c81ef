// Stand-in for Xamarin.Forms' XAML loading: builds a page's element tree at run time from its embedded .xaml
// (the build step in Xamarin.Forms.targets gives each x:Class an InitializeComponent that calls Load).
// Reads clr-namespace prefixes, property elements, x:Arguments, x:String, x:Name, {Binding Path},
// event handlers by method name and DataTemplate. Layout, colour and style attributes, attached
// properties such as Grid.Row, {DynamicResource} and property elements the stand-in lacks
// (Grid.RowDefinitions, Application.Resources) are ignored.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    /// <summary>
    /// Builds a page's element tree by reflection each time Load runs, creating elements, setting
    /// attributes, wiring x:Name fields and adding child content in document order.
    /// </summary>
    public static class XamlLoader
    {
        private const string FormsNamespace = "http://xamarin.com/schemas/2014/forms";
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static void Load(object root, string resourceName)
        {
            using (var stream = root.GetType().Assembly.GetManifestResourceStream(resourceName))
            {
                Fill(root, XElement.Load(stream), root);
            }
        }

        private static object Create(XElement element, object root)
        {
            if (element.Name == X + "String")
            {
                return element.Value;
            }
            var type = ResolveType(element.Name);
            if (type == typeof(DataTemplate))
            {
                var content = element.Elements().First();
                return new DataTemplate(() => Create(content, root));
            }
            var arguments = element.Element(X + "Arguments");
            var instance = arguments == null
                ? Activator.CreateInstance(type)
                : Activator.CreateInstance(type, arguments.Elements().Select(a => Create(a, root)).ToArray());
            Fill(instance, element, root);
            return instance;
        }

        private static Type ResolveType(XName name)
        {
            var ns = name.NamespaceName;
            var fullName = ns == FormsNamespace
                ? "Xamarin.Forms." + name.LocalName
                : ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName;
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("XAML: unknown type " + fullName);
        }

        private static void Fill(object instance, XElement element, object root)
        {
            var type = instance.GetType();
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                var value = attribute.Value;
                if (attribute.Name == X + "Name")
                {
                    root.GetType().GetField(value, Members)?.SetValue(root, instance);
                }
                else if (attribute.Name.Namespace != XNamespace.None || name.Contains("."))
                {
                    continue;
                }
                else if (value.StartsWith("{Binding"))
                {
                    ((BindableObject)instance).SetBinding(name, value.Substring(8).Trim(' ', '}').Replace("Path=", ""));
                }
                else if (type.GetEvent(name) is EventInfo handler)
                {
                    var method = root.GetType().GetMethod(value, Members);
                    handler.AddEventHandler(instance, Delegate.CreateDelegate(handler.EventHandlerType, root, method));
                }
                else if (!value.StartsWith("{") && type.GetProperty(name) is PropertyInfo property && property.CanWrite)
                {
                    try
                    {
                        // Attribute text goes through Convert.ChangeType, and text that the
                        // conversion rejects with FormatException is skipped silently, whereas
                        // Xamarin.Forms uses type converters and reports a bad value as a XAML
                        // parse error.
                        property.SetValue(instance, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                    catch (FormatException)
                    {
                    }
                }
            }

            foreach (var child in element.Elements().Where(e => e.Name != X + "Arguments"))
            {
                var dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddContent(instance, Create(child, root));
                    continue;
                }
                var property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                if (property == null)
                {
                    continue;
                }
                var values = child.Elements().Select(e => Create(e, root)).ToList();
                if (property.GetValue(instance) is IList list && !property.CanWrite)
                {
                    values.ForEach(v => list.Add(v));
                }
                else
                {
                    property.SetValue(instance, values.Single());
                }
                SetParent(values.OfType<BindableObject>(), instance);
            }
        }

        private static void AddContent(object parent, object content)
        {
            if (parent is Layout layout)
            {
                layout.Children.Add((View)content);
            }
            else if (parent is ContentPage page)
            {
                page.Content = (View)content;
            }
            else if (parent is ViewCell cell)
            {
                cell.View = (View)content;
            }
            SetParent(new[] { content as BindableObject }, parent);
        }

        private static void SetParent(System.Collections.Generic.IEnumerable<BindableObject> children, object parent)
        {
            foreach (var child in children.Where(c => c != null && c.Parent == null))
            {
                child.Parent = parent as BindableObject;
            }
        }
    }
}
