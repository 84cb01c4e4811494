/*
 * Builds the reference listing of built-in variable functions from the types that
 * ExtensibleReferencePageBase passes in. EnumerateExtensibleItems keeps only types that derive
 * from VariableFunction, carry a ScriptAliasAttribute and are not marked Uninclused, then sorts
 * them by name. Each VariableItem takes its parameters from public instance properties that carry
 * VariableFunctionParameterAttribute, ordered by Index. It sets its kind from its base class,
 * which adds a "$" or "@" prefix to its name. ToIndexControl renders one listing line, and
 * ToControl renders the item's full page: usage, parameter table, see-also links and example.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Functions
{
    [CanonicalUrl("/reference/functions")]
    [AlternateUrl("/reference/functions.zip")]
    [PageTitle("Built-in Functions & Variables")]
    internal sealed class FunctionsListingPage : ExtensibleReferencePageBase
    {
        /// <summary>
        /// Matches VariableItem.TypeCategory; ToIndexControl uses the item's value as the path
        /// prefix of non-zip links.
        /// </summary>
        protected override string TypeCategory => "functions";
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<FunctionsListingPage>();

        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            // Create returns null for types that must not be listed, so the nulls are removed
            // before sorting by name.
            return types.Select(t => VariableItem.Create(t)).Where(i => i != null).OrderBy(i => i.Name).Cast<ExtensibleItem>();
        }

        /// <summary>
        /// Legend for the ☆ that AsTableRow puts in front of each required parameter.
        /// </summary>
        protected override Element BuildItemReferenceElement() => new Div("☆ - indicates that the parameter is required for the function");

        private sealed class VariableItem : ExtensibleItem<VariableFunctionArg, VariableType>
        {
            private VariableItem(Type type) : base(type)
            {
                // Only the attribute's presence is checked; when true, FormatUsage appends ", ..."
                // after the last parameter.
                this.Variadic = type.GetCustomAttribute<VariadicVariableFunctionAttribute>() != null;
                var category = type.GetCustomAttribute<CategoryAttribute>()?.Category;
                // Inserted at position 0 so the category comes before any tags the base
                // constructor added.
                if (category != null)
                    this.Tags.Insert(0, category);
            }

            public override string TypeCategory => "functions";

            public static VariableItem Create(Type type)
            {
                // IsSubclassOf is false for VariableFunction itself, so only derived types are
                // listed.
                if (!type.IsSubclassOf(typeof(VariableFunction)))
                    return null;

                var alias = type.GetCustomAttribute<ScriptAliasAttribute>();
                if (alias == null)
                    return null;

                // The item is built before the Uninclused check because that flag is set up by the
                // base constructor from the type.
                var item = new VariableItem(type);
                if (item.Uninclused)
                    return null;

                return item;
            }

            protected override IEnumerable<VariableFunctionArg> EnumerateArguments(Type type)
            {
                // Properties without the parameter attribute give null from Create and are
                // dropped; the Index order decides both the usage string and the table row order.
                return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(p => VariableFunctionArg.Create(p))
                    .Where(a => a != null)
                    .OrderBy(a => a.Index);
            }

            protected override VariableType GetSubType(Type type)
            {
                // Checked in this order; a type that derives from neither base class gets Any,
                // which has no prefix.
                if (type.IsSubclassOf(typeof(ScalarVariableFunction)))
                    return VariableType.Scalar;
                if (type.IsSubclassOf(typeof(VectorVariableFunction)))
                    return VariableType.Vector;

                return VariableType.Any;
            }

            public IList<VariableFunctionArg> Parameters => this.Arguments;
            public VariableType VariableType => this.SubType;

            public bool Variadic { get; }

            public string NameWithIdentifier
            {
                get
                {
                    // For example a Scalar item named "Foo" gives "$Foo", a Vector item gives
                    // "@Foo", and an Any item gives just "Foo".
                    var identifier =
                        this.SubType == VariableType.Scalar ? "$" :
                        this.SubType == VariableType.Vector ? "@" :
                        this.SubType == VariableType.Map ? "%" :
                        string.Empty;

                    return identifier + this.Name;
                }
            }
            public override string Title => this.NameWithIdentifier;

            /// <summary>
            /// Example: scalar "Foo" with required "a", optional "b" and Variadic set builds
            /// "$Foo(a, [b], " then becomes "$Foo(a, [b]" and finally "$Foo(a, [b], ...)"; with no
            /// parameters it is just "$Foo", and Variadic is ignored.
            /// </summary>
            private string FormatUsage()
            {
                var sb = new StringBuilder();
                sb.Append(this.NameWithIdentifier);
                if (this.Parameters.Count > 0)
                {
                    sb.Append("(");
                    foreach (var p in this.Parameters)
                    {
                        if (p.Optional)
                            sb.Append("[");
                        // Uses the raw ScriptAlias, while the index line and the parameter table
                        // use Name, which falls back to other names.
                        sb.Append(p.ScriptAlias);
                        if (p.Optional)
                            sb.Append("]");
                        sb.Append(", ");
                    }

                    // Only reached after at least one parameter was appended, so there is always a
                    // trailing ", " to remove.
                    sb.Remove(sb.Length - ", ".Length, ", ".Length);
                    if (this.Variadic)
                        sb.Append(", ...");

                    sb.Append(")");
                }

                return sb.ToString();
            }

            public override ISimpleControl ToIndexControl(bool zip)
            {
                var parameterText = new StringBuilder();
                // With no arguments no parentheses are shown, and the index line has no variadic
                // marker.
                if (this.Arguments.Any())
                {
                    parameterText.Append("(");
                    parameterText.Append(string.Join(", ", this.Arguments.Select(a => a.Optional ? "[" + a.Name + "]" : a.Name)));
                    parameterText.Append(")");
                }

                return new SimplePageControl(
                    new A(zip ? this.Slug : this.TypeCategory + "/" + this.RelativeUrl, this.NameWithIdentifier) { Class = "doc-item-link"},
                    new Span(parameterText.ToString()) { Class = "doc-item-arguments" },
                    " - ",
                    new Span(this.Description ?? "(no description)")
                );
            }
            public override ISimpleControl ToControl(IList<ExtensibleItem> allItems)
            {
                var doc = new Div(
                    new H2(this.NameWithIdentifier),
                    new P(this.Description ?? "(none)"),
                    new H4("Script usage:"),
                    new Pre(this.FormatUsage())
                )
                {
                    IsIdRequired = false
                };

                if (this.Parameters.Any())
                {
                    doc.Controls.Add(
                        new H4("Parameters:"),
                        new Table(
                            new Tr(
                                new Th("Name"),
                                new Th("Description")
                            ),
                            this.Parameters.Select(p => p.AsTableRow(this))
                        )
                        { Class = "styled-table" }
                    );
                }

                if (this.SeeAlso.Any())
                {
                    // Keeps allItems order and only items whose Type appears in SeeAlso, so
                    // SeeAlso entries with no matching item produce no link.
                    var seeAlso = from i in allItems
                                  where (from s in this.SeeAlso
                                         select s.Type).Contains(i.Type)
                                  select i;

                    doc.Controls.Add(
                        new Div(
                            new H4("See also:"),
                            new Ul(
                                from i in seeAlso
                                select new Li(new A(i.Name) { Href = "../" + i.RelativeUrl })
                            )
                        )
                        { Class = "see-also" }
                    );
                }

                // The Example section appears only when ExampleText is non-empty.
                if (!string.IsNullOrEmpty(this.ExampleText))
                {
                    doc.Controls.Add(
                        new H4("Example:"),
                        new Pre(this.ExampleText)
                    );
                }

                return doc;
            }
        }
        private sealed class VariableFunctionArg : ExtensibleItemArgument
        {
            private VariableFunctionArg(PropertyInfo prop) : base(prop)
            {
                // Without the attribute, Index and Optional keep their defaults of 0 and false,
                // but Create discards such arguments anyway.
                var attr = this.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault();
                if (attr != null)
                {
                    this.Index = attr.Index;
                    this.Optional = attr.Optional;
                }
            }

            public static VariableFunctionArg Create(PropertyInfo prop)
            {
                var arg = new VariableFunctionArg(prop);
                // Built first because Uninclused and Attributes are only available on a
                // constructed argument.
                if (arg.Uninclused || arg.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault() == null)
                    return null;

                return arg;
            }

            public int Index { get; private set; }
            public bool Optional { get; private set; }

            /// <summary>
            /// Falls back from ScriptAlias to DisplayName to the property name.
            /// </summary>
            public string Name => AH.CoalesceString(this.ScriptAlias, this.DisplayName, this.Info?.Name);

            public override Tr AsTableRow(ExtensibleItem item)
            {
                return new Tr(
                    new Td(
                        new Span("☆ ") { Visible = !this.Optional },
                        new Span(this.Name)
                    ),
                    new Td(
                        new Span(
                            AH.CoalesceString(
                                this.Description,
                                this.DisplayName,
                                Regex.Replace(this.Info?.Name ?? "", @"(\B[A-Z])", @" $1")
                            )
                        )
                    )
                );
            }
        }

        private enum VariableType
        {
            Scalar,
            Vector,
            Map,
            Any
        }
    }
}
