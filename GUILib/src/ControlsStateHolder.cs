/*
 * Records the value of a named property on WPF controls and later reports which of those controls
 * now hold a different value. SaveState reads each control's property by reflection and stores the
 * value under a key built from the control and the property name. GetChangedControls rereads the
 * same property and compares it with that stored snapshot. SaveState must therefore run first for
 * a control and property, otherwise the control is never reported. A single map is shared between
 * the two calls and keeps one entry per control and property name.
 */
namespace GUILib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;

    public class ControlsStateHolder
    {
        /// <summary>
        /// Holds the snapshot, keyed by control instance plus property name, with the value read at
        /// save time as the entry.
        /// </summary>
        private Dictionary<ControlWithPropertyName, object> __ControlToStateMap;

        public ControlsStateHolder()
        {
            __ControlToStateMap = new Dictionary<ControlWithPropertyName, object>();
        }

        /// <summary>
        /// Overwrites any earlier snapshot for the same control and property. Controls whose type
        /// has no public property of that name are silently skipped.
        /// </summary>
        public void SaveState(string propertyName, params Control[] controls)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException(null, "propertyName");
            }
            if (controls is null)
            {
                throw new ArgumentNullException("controls");
            }

            foreach (Control control in controls)
            {
                // Reflection finds the property by name on the runtime type, so derived controls
                // expose their own members as well.
                var property = control.GetType().GetProperty(propertyName);
                if (property != null)
                {
                    ControlWithPropertyName cwp = new ControlWithPropertyName(control, propertyName);
                    // If an entry exists then remove it before adding it
                    if (__ControlToStateMap.ContainsKey(cwp))
                    {
                        __ControlToStateMap.Remove(cwp);
                    }

                    object propertyValue = property.GetValue(control, null);
                    __ControlToStateMap.Add(cwp, propertyValue);
                }
            }
        }

        /// <summary>
        /// Returns the subset of the given controls, in argument order, whose current value differs
        /// from the saved one. Controls with no saved entry or no such property are left out.
        /// </summary>
        public List<Control> GetChangedControls(string propertyName, params Control[] controls)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException(null, "propertyName");
            }
            if (controls is null)
            {
                throw new ArgumentNullException("controls");
            }

            List<Control> changedControls = new List<Control>();

            foreach (Control control in controls)
            {
                var property = control.GetType().GetProperty(propertyName);
                if (property != null)
                {
                    var cwp = new ControlWithPropertyName(control, propertyName);

                    if (__ControlToStateMap.ContainsKey(cwp))
                    {
                        object savedPropertyValue = __ControlToStateMap[cwp];
                        object propertyValue = property.GetValue(control, null);

                        // Allow for nulls
                        if ((savedPropertyValue == null && propertyValue != null) || (savedPropertyValue != null && false == savedPropertyValue.Equals(propertyValue)))
                        {
                            changedControls.Add(control);
                        }
                    }
                }
            }

            return changedControls;
        }

        // Structure to hold the control and its associated property names
        // As we do not save two properties with the same name in the same control
        // Hashing is for Control+PropertyName
        [DebuggerDisplay("Control={__Control.Name}, Property={__PropertyName}")]
        internal class ControlWithPropertyName
        {
            private readonly Control __Control;
            private readonly string __PropertyName;

            internal ControlWithPropertyName(Control control, string propertyName)
            {
                this.__Control = control;
                this.__PropertyName = propertyName;
            }

            public Control Control
            {
                get { return __Control; }
            }

            public string PropertyName
            {
                get { return this.__PropertyName; }
            }

            // override object.Equals
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                if (!(obj is ControlWithPropertyName cwp))
                {
                    return false;
                }

                // Key equality requires both the same control and the identical property name, so
                // saves for different properties on one control never collide.
                return __Control.Equals(cwp.Control) && __PropertyName == cwp.PropertyName;
            }

            // override object.GetHashCode
            public override int GetHashCode()
            {
                // Combines both parts using the multiplier 13. For example, with control hash 1
                // and name hash 2, the result is 13*(13*27+1)+2 = 4578.
                int hash = 27;
                hash = (13 * hash) + __Control.GetHashCode();
                hash = (13 * hash) + __PropertyName.GetHashCode();

                return hash;
            }
        }
    }
}
