/*
 * Generates the reference page that lists every operation type, one documentation block per type.
 * EnumerateExtensibleItems passes each candidate type to DocItem.Create, which rejects anything
 * that is not an Operation subclass, is marked Uninclused, or has no aliases. It then sorts the
 * survivors by name. Each DocItem collects its arguments as DocItemProperty objects, read by
 * reflection from public properties. ToControl then renders a script usage snippet, an arguments
 * table, notes, see-also links and an example. DocItemProperty maps each property's CLR type to
 * the type name that appears in the snippet and the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using AE = Privobex.Web.Controls.AhControls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations
{
    [CanonicalUrl("/reference/operations")]
    [AlternateUrl("/reference/operations.zip")]
    [PageTitle("Built-in Operations")]
    internal sealed class OperationsListingPage : ExtensibleReferencePageBase
    {
        private sealed class DocItem : ExtensibleItem<DocItemProperty, DocItemType>
        {
            public IList<DocItemProperty> Properties => this.Arguments;
            public DocItemType ItemType => this.SubType;
            public override string TypeCategory => "operations";

            private DocItem(Type type)
                : base(type)
            {
            }

            public static DocItem Create(Type type)
            {
                // Non-operation types return null, and EnumerateExtensibleItems filters out nulls,
                // so the listing silently skips them.
                if (!type.IsSubclassOf(typeof(Operation)))
                    return null;

                var item = new DocItem(type);

                // FormatAliases always takes aliases.First(), so an item with no aliases must be
                // rejected here rather than rendered.
                if (item.Uninclused || !item.Aliases.Any())
                    return null;

                return item;
            }

            public override ISimpleControl ToControl(IList<ExtensibleItem> allItems)
            {
                var control = new Div(
                    new H2(this.Name),
                    new P(this.Description ?? "(none)"),
                    new H4("Script usage:"),
                    new Pre(
                        new LiteralHtml(this.FormatAliases())
                    )
                )
                {
                    // The root Div is only a container for this item's content and does not need
                    // its own id.
                    IsIdRequired = false
                };

                // A null Namespace means the aliases in the usage snippet appear without a prefix.
                // This note tells the reader that the generated built-in namespace prefix is
                // optional.
                if (this.Namespace == null)
                {
                    var generatedNamespace = ScriptNamespaceAttribute.GetScriptNamespace(this.Type);
                    control.Controls.Add(
                        new P("This operation may be prefixed with ", new Element("code", generatedNamespace + "::"), ", although this is a built-in namespace and isn't really necessary.")
                    );
                }

                if (this.Properties.Any())
                {
                    control.Controls.Add(
                        new H4("Arguments:"),
                        new Table(
                            new Tr(
                                new Th("Name"),
                                new Th("Format"),
                                new Th("Script Usage"),
                                new Th("Usage Notes")
                            ),
                            from p in this.Properties
                            select p.AsTableRow(this)
                        )
                        {
                            Class = "styled-table"
                        }
                    );
                }

                if (this.Notes.Any())
                {
                    control.Controls.AddRange(
                        from n in this.Notes
                        select (ISimpleControl)new P(
                            new B(n.Heading ?? "Note", ": "),
                            n.Text
                        )
                        {
                            Class = "info"
                        }
                    );
                }

                if (this.SeeAlso.Any())
                {
                    // Only SeeAlso types that also appear in allItems get a link, and the links
                    // follow allItems order, not SeeAlso order. A referenced type that was
                    // filtered out of the listing is dropped.
                    var list2 = from i in allItems
                                where this.SeeAlso.Select(s => s.Type).Contains(i.Type)
                                select i;
                    control.Controls.Add(
                        new Div(
                            new H4("See also:"),
                            new Ul(
                                from i in list2
                                select new Li(new A(i.Name) { Href = "../" + i.RelativeUrl })
                            )
                        )
                        {
                            Class = "see-also"
                        }
                    );
                }

                if (!string.IsNullOrEmpty(this.ExampleText))
                {
                    control.Controls.Add(
                        new H4("Example:"),
                        new Pre(this.ExampleText)
                    );
                }

                return control;
            }

            private string FormatAliases()
            {
                var sb = new StringBuilder();
                // Prefixes each alias with the namespace when one is set and removes duplicates.
                // Only the first alias is ever written to the snippet.
                var aliases = this.Aliases.Select(a => this.Namespace == null ? a : this.Namespace + "::" + a).Distinct().ToList();

                // There are three snippet shapes. With no arguments the snippet is a placeholder
                // call. A single required argument gives a short form, for example "Alias
                // <text>;". Anything else gives a multi-line call with one argument per line.
                if (this.Properties.Count == 0)
                {
                    sb.Append(aliases.First());
                    sb.Append(" [DefaultArgument] (");
                    // Operations with a custom argument mapper get example named and output
                    // arguments, because they have no documented properties to list.
                    if (this.CustomArgumentMapper)
                    {
                        sb.AppendLine();
                        sb.AppendLine("\t[Arg1: Arg1Value],");
                        sb.AppendLine("\t[Arg2: Arg2Value],");
                        sb.AppendLine("\t[OutputArgument => $CustomVariable]");
                    }
                    sb.AppendLine(");");
                }
                else if (this.Properties.Count == 1 && this.Properties.First().Required)
                {
                    sb.Append(aliases.First());
                    // The text is HTML-encoded because it ends up inside LiteralHtml, and
                    // unencoded angle brackets around the type name would be parsed as tags.
                    sb.AppendLine(HttpUtility.HtmlEncode(" <" + this.Properties.First().TypeName + ">;"));
                    sb.AppendLine();
                }
                else
                {
                    sb.Append(aliases.First());
                    sb.AppendLine("(");
                    foreach (var prop in this.Properties)
                    {
                        // Optional arguments are wrapped in square brackets. For example, an
                        // optional "Name" of type string becomes "[Name: <text>],".
                        var startBracket = prop.Required ? "" : "[";
                        var endBracket = prop.Required ? "" : "]";
                        sb.AppendLine(HttpUtility.HtmlEncode("\t" + startBracket + prop.ScriptAlias + ": <" + prop.TypeName + ">" + endBracket + ","));
                    }
                    // Each argument line ends with a comma followed by the CR LF pair written by
                    // AppendLine. Length minus three therefore points at the comma of the last
                    // line, so only that line loses its trailing comma before ");" is added.
                    sb.Remove(sb.Length - ",\r\n".Length, 1);
                    sb.AppendLine(");");
                    sb.AppendLine();
                }

                return sb.ToString();
            }

            private static IEnumerable<DocItemProperty> EnumerateProperties(Type type)
            {
                // OrderBy is stable, so sorting by UniqueKey descending moves any unique-key
                // argument to the top. The rest keep the order GetProperties returned them in.
                return (from p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        let i = DocItemProperty.Create(p)
                        where i != null
                        orderby i.UniqueKey descending
                        select i);
            }

            protected override IEnumerable<DocItemProperty> EnumerateArguments(Type type)
            {
                var list = EnumerateProperties(type).ToList();
                // An operation whose only documented property is "Template" (matched
                // case-insensitively) is documented through the template type instead. In that
                // case the properties of that property's type become the argument list.
                if (list.Count == 1 && string.Equals(list[0].PropertyName, "Template", StringComparison.OrdinalIgnoreCase))
                {
                    return EnumerateProperties(list[0].Info.PropertyType);
                }
                return list;
            }

            protected override DocItemType GetSubType(Type type)
            {
                // Only one subtype exists, so every item sorts into the same group.
                return DocItemType.Default;
            }
        }

        private sealed class DocItemProperty : ExtensibleItemArgument
        {
            /// <summary>
            /// Maps CLR types to the names users see in script. Both char and string show as
            /// "text". Enums reuse the int entry.
            /// </summary>
            private static readonly Dictionary<Type, string> Aliases = new Dictionary<Type, string>
            {
                { typeof(int), "integer" },
                { typeof(bool), "true/false" },
                { typeof(char), "text" },
                { typeof(string), "text" },
                { typeof(decimal), "decimal" },
                { typeof(double), "double" }
            };

            public bool UniqueKey { get; }
            public bool DisableVariableExpansion { get; }
            public string PropertyName { get; }
            public string TypeName { get; }

            private DocItemProperty(PropertyInfo prop)
                : base(prop)
            {
                // Skips populating the other fields. Create discards the item anyway when
                // Uninclused is set.
                if (this.Uninclused)
                    return;

                var attributes = this.Attributes;
                this.PropertyName = this.Info.Name;
                this.DisableVariableExpansion = attributes.OfType<DisableVariableExpansionAttribute>().FirstOrDefault() != null;
                this.TypeName = GetTypeName(this.Info.PropertyType);
            }

            public static DocItemProperty Create(PropertyInfo info)
            {
                var item = new DocItemProperty(info);

                if (item.Uninclused)
                    return null;

                // Keeps only properties that have a ScriptAlias attribute, plus a property named
                // "Template". The exception for "Template" is required by the unwrapping in
                // EnumerateArguments.
                if (!item.Attributes.OfType<ScriptAliasAttribute>().Any() && !string.Equals(info.Name, "Template", StringComparison.OrdinalIgnoreCase))
                    return null;

                return item;
            }

            public override Tr AsTableRow(ExtensibleItem item)
            {
                // Marker spans are always added and are shown or hidden through Visible.
                // "(default)" appears when the item's DefaultProperty matches this PropertyName,
                // compared case-insensitively.
                return new Tr(
                    new Td(
                        new Span("🔑 ") { Visible = this.UniqueKey },
                        new Span("☆ ") { Visible = this.Required },
                        new Span("⇒ ") { Visible = this.OutputVariable },
                        new Span(this.DisplayName ?? this.ScriptAlias),
                        new I(" (default)") { Visible = string.Equals(item.DefaultProperty, this.PropertyName, StringComparison.OrdinalIgnoreCase) }
                    ),
                    new Td(new Pre(this.TypeName)),
                    new Td(new Pre(this.ScriptAlias)),
                    new Td(
                        new Span(new LiteralHtml(this.Description ?? "")),
                        new Span(" Variables are not expanded within the contents of this property.") { Visible = this.DisableVariableExpansion },
                        new Span(" This argument is the unique key for this operation, which means it must uniquely identify the target of the operation.") { Visible = this.UniqueKey },
                        new Span(" This argument is required.") { Visible = this.Required }
                    )
                );
            }

            /// <summary>
            /// The checks run in a fixed order: nullable unwrapping, enum, dictionary interface,
            /// array, alias table, generic enumerable, then the raw CLR name. For example, int?[]
            /// takes the array branch and recurses into int?, which unwraps to int, giving
            /// "@(integer)". A List&lt;string&gt; reaches the enumerable branch and gives
            /// "@(text)".
            /// </summary>
            private static string GetTypeName(Type type)
            {
                var underlying = Nullable.GetUnderlyingType(type);
                if (underlying != null)
                    return GetTypeName(underlying);

                if (type.IsEnum)
                    return Aliases[typeof(int)];

                if (type.IsGenericType)
                {
                    var genericDef = type.GetGenericTypeDefinition();
                    // Only the IReadOnlyDictionary and IDictionary generic definitions themselves
                    // match here. Other generic types fall through to the later checks.
                    if (genericDef == typeof(IReadOnlyDictionary<,>) || genericDef == typeof(IDictionary<,>))
                        return "%(key1: value1, ...)";
                }

                if (type.IsArray)
                    return "@(" + GetTypeName(type.GetElementType()) + ")";

                var alias = Aliases.GetValueOrDefault(type);
                if (alias != null)
                    return alias;

                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
                {
                    // Only the first generic argument is used for the element name.
                    return "@(" + GetTypeName(type.GetGenericArguments().First()) + ")";
                }

                // The fallback is the bare CLR type name, without its namespace or generic
                // arguments.
                return type.Name;
            }
        }

        private enum DocItemType
        {
            Default
        }

        /// <summary>
        /// Must match the TypeCategory reported by DocItem.
        /// </summary>
        protected override string TypeCategory => "operations";

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<OperationsListingPage>();
        }

        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            // Every ItemType is Default, so in practice the listing is sorted by name alone.
            return from t in types
                   let i = DocItem.Create(t)
                   where i != null
                   orderby i.ItemType ascending, i.Name ascending
                   select i;
        }

        protected override Element BuildItemReferenceElement()
        {
            // A legend for the markers drawn in the argument rows. The br tag is inserted as
            // LiteralHtml so that it renders rather than being escaped.
            return new Div(
                "☆ - indicates that an argument is required for the operation",
                new LiteralHtml("<br />"),
                "🔑 - indicates that an argument is a unique key for the operation"
            );
        }
    }
}
