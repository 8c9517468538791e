namespace GUILib.Annotations
{
    using System;

    /// <summary>
    /// Describes a type and field injected into a Razor page.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorInjectionAttribute : Attribute
    {
        /// <summary>
        /// Initializes the <see cref="RazorInjectionAttribute"/> class
        /// </summary>
        /// <param name="type">The type which will be injected</param>
        /// <param name="fieldName">The name of the injected field</param>
        public RazorInjectionAttribute([NotNull] string type, [NotNull] string fieldName)
        {
            // The value is kept as a type name string rather than a Type, so it is never resolved
            // here.
            Type = type;
            FieldName = fieldName;
        }

        /// <summary>
        /// Get the type which will be injected into the Razor page
        /// </summary>
        [NotNull]
        public string Type { get; private set; }
        
        /// <summary>
        /// Get the name of the injected field
        /// </summary>
        [NotNull]
        public string FieldName { get; private set; }
    }

    /// <summary>
    /// Describes a Razor @ directive such as model, namespace, and inherits.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorDirectiveAttribute : Attribute
    {
        /// <summary>
        /// Initializes the <see cref="RazorDirectiveAttribute"/> class
        /// </summary>
        /// <param name="directive">The Razor directive</param>
        public RazorDirectiveAttribute([NotNull] string directive)
        {
            Directive = directive;
        }

        /// <summary>
        /// Gets the Razor directive
        /// </summary>
        [NotNull]
        public string Directive { get; private set; }
    }

    /// <summary>
    /// Describes the Razor page base type for code generation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RazorPageBaseTypeAttribute : Attribute
    {
        /// <summary>
        /// Initializes the <see cref="RazorPageBaseTypeAttribute"/> class
        /// </summary>
        /// <param name="baseType">The type of the Razor base type</param>
        public RazorPageBaseTypeAttribute([NotNull] string baseType)
        {
            BaseType = baseType;
        }

        /// <summary>
        /// Initializes the <see cref="RazorPageBaseTypeAttribute"/> class
        /// </summary>
        /// <param name="baseType">The type of the Razor base type</param>
        /// <param name="pageName">The name of the page</param>
        public RazorPageBaseTypeAttribute([NotNull] string baseType, string pageName)
        {
            BaseType = baseType;
            PageName = pageName;
        }

        /// <summary>
        /// Gets the type of the Razor base type
        /// </summary>
        [NotNull]
        public string BaseType { get; private set; }

        /// <summary>
        /// Gets the name of the page
        /// </summary>
        [CanBeNull]
        public string PageName { get; private set; }
    }

    /// <summary>
    /// Describes a helper method is a common method for ASP.NET MVC and ASP.NET Razor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorHelperCommonAttribute : Attribute
    {
    }

    /// <summary>
    /// Describes the property as being the Razor layout.
    /// Allows the Razor base type to specify a default layout page.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RazorLayoutAttribute : Attribute
    {
    }

    /// <summary>
    /// Describes the method as being a Razor write literal method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteLiteralMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Describes the method as being a Razor write method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// Describes the method parameter as being a Razor write method parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : Attribute
    {
    }
}
