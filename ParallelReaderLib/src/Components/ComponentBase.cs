/*
 * Gives pipeline components a status with change notification and access to their neighbours by
 * reflection. Setting Status stores the previous value in OldStatus and raises StatusChanged only
 * when the value differs. Inputs and Outputs read a subclass's non-public instance field named
 * _inputs or _outputs, which may hold a component sequence or a name-keyed dictionary. Invalidate
 * marks a component Outdated and walks Outputs recursively, so every downstream component is
 * marked too.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ParallelReader.Lib.Components
{
    public delegate void ComponentCallback(ComponentBase sender);

    public abstract class ComponentBase
    {
        protected ComponentStatus _status;
        public ComponentStatus OldStatus;
        
        public event ComponentCallback StatusChanged;

        public ComponentStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Both fields are written before the event fires, so handlers can read OldStatus
                // and Status together.
                this.OldStatus = _status;
                this._status = value;
                if (OldStatus != _status && StatusChanged != null)
                {
                    StatusChanged(this);
                }
            }
        }

        public void Invalidate()
        {
            Status = ComponentStatus.Outdated;
            foreach (var component in Outputs())
            {
                component.Invalidate();
            }
        }

        public IEnumerable<ComponentBase> Inputs()
        {
            return Items("_inputs");
        }

        public IEnumerable<ComponentBase> Outputs()
        {
            return Items("_outputs");
        }

        private IEnumerable<ComponentBase> Items(string fieldName)
        {
            var type = this.GetType();
            // The field is looked up by name on the runtime type, so a subclass must declare it
            // under exactly this name.
            object fieldValue = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            if (fieldValue is IEnumerable<ComponentBase> components)
            {
                return components;
            }
            if (fieldValue is IDictionary<string, ComponentBase> componentsByName)
            {
                return componentsByName.Values;
            }
            // A field holding the string "dummy" yields an empty sequence.
            if (fieldValue is "dummy")
            {
                return new ComponentBase[0];
            }
            throw new System.NotImplementedException("The " + type.Name + " type has no suitable " + fieldName + " field.");
        }

        public void CheckOutputsAreBound()
        {
            foreach (var item in Outputs())
            {
                if (item == null)
                {
                    throw new NotImplementedException("Output not bound in " + this.GetType().Name + ".");
                }
            }
        }

        protected string ab = "dummy";
    }
}
