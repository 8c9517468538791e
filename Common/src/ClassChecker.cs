using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Common
{
    public class ClassChecker
    {
        /// <summary>
        /// Instead of checking for the specific attribute, you may pass type of some base attribute. If there is an attribute of this or derived type, it will be considered as required.
        /// </summary>
        /// <param name="type">Type whose properties are checked.</param>
        /// <param name="attributeType">Type of the required attribute.</param>
        /// <returns>Names of the properties that lack the attribute.</returns>
        public static String[] CheckCompulsaryPropertyAttributes(Type type, Type attributeType)
        {
            if (type == null) throw new ArgumentNullException("type");
            if (attributeType == null) throw new ArgumentNullException("attributeType");

            List<String> syntaxErrorList = new List<String>();
            
            PropertyInfo[] properties = type.GetProperties();
            Boolean hasAttribute;

            foreach (PropertyInfo pi in properties)
            {
                hasAttribute = false;

                // Passing false reads only the attributes declared on this property, not any
                // inherited through overridden members.
                Object[] attributes = pi.GetCustomAttributes(false);
                foreach (Object attribute in attributes)
                {                    
                    // This matches attributeType and any attribute derived from it.
                    if (attributeType.IsInstanceOfType(attribute))
                    {
                        hasAttribute = true;
                        break;
                    }
                }

                if (!hasAttribute) syntaxErrorList.Add(pi.Name);
            }

            return syntaxErrorList.ToArray();
        }
    }
}
