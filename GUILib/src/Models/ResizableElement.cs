/*
 * Pairs an element object with its ResizableElementType and a name, checked once in the
 * constructor. A null element, or a null or empty name, throws ArgumentNullException; an
 * undeclared type value throws ArgumentException; after that, the values can only be changed
 * inside the class.
 */
using System;
using GUILib.Enums;

namespace GUILib.Models
{
    public class ResizableElement
    {
        public Object Element { get; private set; }
        public ResizableElementType Type { get; private set; }
        public String Name { get; private set; }

        public ResizableElement(Object element, ResizableElementType type, String name)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (type.IsValid() == false)
                throw new ArgumentException(type.ToString());

            Element = element;
            Type = type;
            Name = name;
        }
    }
}
