/*
 * Lets a user define SQL parameters by typing their names, then shows each name as an extra
 * editable property of the owning object. SQLParamList acts as a custom type descriptor and hands
 * its SqlParameters text to a lazily created ParamListManager. That manager keeps one name/value
 * pair per parameter and builds property descriptors over them. When the list changes, the manager
 * raises ProplistChanged and SQLParamList refreshes the container's type description, so the extra
 * properties are queried again. GetData then yields the pairs in list order for binding as command
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
    public class SQLParamList : CustomTypeDescriptor
    {
        private ParamListManager mParamManager;
        private readonly object mContainer;
        private readonly List<PropertyDescriptor> mAllProps = new List<PropertyDescriptor>();


        public SQLParamList(object container)
        {
            mContainer = container;
        }

        /// <summary>
        /// Created on first access and reused afterwards, and every member below goes through this
        /// property.
        /// </summary>
        internal ParamListManager TheManager => mParamManager ?? (mParamManager = CreateParamListManager());

        private ParamListManager CreateParamListManager()
        {
            var result = new ParamListManager(this, GetMySortPriority() + 1);      // SQL params follow right after this dynamic props definition -> 1 higher priority than mine
            // Refreshing the container, not this object, makes whatever reads the container's
            // properties pick up the new parameter list.
            result.ProplistChanged += delegate 
            {
                TypeDescriptor.Refresh(mContainer);
            };
            return result;
        }

        private int GetMySortPriority()
        {
            // Without a SortPriorityAttribute the priority is 0, so the parameters get 1.
            return TypeDescriptor.GetAttributes(this, true).OfType<SortPriorityAttribute>().FirstOrDefault()?.Priority ?? 0;
        }

        [DynamicPropertyMaster]
        public string SqlParameters
        {
            get =>  TheManager.Properties;
            set => TheManager.Properties = value; 
        }


        /// <summary>
        /// we create a custom type descriptor to change the list of properties and the owner during runtime, so that the field names of the table do not have to subclass the SQL pars class
        /// </summary>
        public override PropertyDescriptorCollection GetProperties()
        {
            // Rebuilt on every call so GetPropertyOwner matches against the descriptors handed out
            // last, with the reflected properties first and the parameter descriptors after them.
            mAllProps.Clear();
            mAllProps.AddRange(TypeDescriptor.GetProperties(this, true).OfType<PropertyDescriptor>());
            mAllProps.AddRange(TheManager.GetFakeProperties());

            return new PropertyDescriptorCollection(mAllProps.ToArray());
        }

        /// <summary>
        /// find the owner (actually the direct container) for a fake property descriptor
        /// </summary>
        public override object GetPropertyOwner(PropertyDescriptor pd)
        {
            if (!mAllProps.Contains(pd))
                return null;

            return this;
        }

        public IReadOnlyList<(string, object)> GetData()
        {
            return TheManager.GetData();
        }


        public override string ToString()
        {
            // Example: pairs (id, 5) and (name, null) give "id = 5, name = ".
            return string.Join(", ", GetData().Select(somePair => $"{somePair.Item1} = {somePair.Item2}"));
        }
    }

    public class ParamListManager
    {
        public class NameValuePair       // needs to be public because it's the underlying type of the fake props. 
        {
            public string Name;
            public object Value;
            public Type DataType;
        }

        /// <summary>
        /// Reads and writes go to the shared NameValuePair, not to the component argument, so every
        /// descriptor made for the same pair sees the same value.
        /// </summary>
        private class FakePropertyDescriptor : PropertyDescriptor
        {
            private readonly NameValuePair mMyPair;
            private readonly object mContainer;

            public FakePropertyDescriptor(object container, NameValuePair somePair, params Attribute[] attrs) : base(somePair.Name, attrs)
            {
                mMyPair = somePair;
                mContainer = container;
            }

            public override bool CanResetValue(object component)
            {
                return false;
            }

            public override object GetValue(object component)
            {
                return mMyPair.Value;
            }

            public override void ResetValue(object component)
            {
            }

            public override void SetValue(object component, object value)
            {
                mMyPair.Value = value;
                // A null value keeps the previous DataType, so PropertyType stays what it was,
                // falling back to string.
                if (value != null)
                    mMyPair.DataType = value.GetType();
            }

            public override bool ShouldSerializeValue(object component)
            {
                return true;
            }

            public override Type ComponentType => mContainer.GetType();

            public override bool IsReadOnly => false;

            public override Type PropertyType => mMyPair.DataType ?? typeof(string);
        }

        private readonly object mContainer;
        private readonly List<NameValuePair> mFakeProperties = new List<NameValuePair>();
        private readonly List<FakePropertyDescriptor> mFakes = new List<FakePropertyDescriptor>();
        private readonly SortPriorityAttribute mSortPriAttr;


        public ParamListManager(object container, int sortPriority)
        {
            mContainer = container;
            mSortPriAttr = new SortPriorityAttribute(sortPriority);
            // Starts with no parameters; the ProplistChanged raised here reaches no handler
            // because none can be attached yet.
            UpdateProplist(null);
        }

        public string Properties
        {
            get => string.Join(", ", mFakeProperties.Select(someFakeProp => someFakeProp.Name));
            set
            {
                // Compared as joined text, so "a,b" differs from the stored "a, b" and reruns the
                // update even though the names are the same.
                if (Properties != value)
                    UpdateProplist(value);
            }
        }

        public IEnumerable<PropertyDescriptor> GetFakeProperties()
        {
            // Each call makes new descriptors, all carrying the same sort priority attribute.
            return mFakeProperties.Select(someFake => new FakePropertyDescriptor(mContainer, someFake, mSortPriAttr));
        }

        public IReadOnlyList<(string, object)> GetData()
        {
            return mFakeProperties.Select(somePair => (somePair.Name, somePair.Value)).ToList();
        }

        private void UpdateProplist(string propNames)
        {
            // okay, maybe the SQL params do not follow immediately, but define own properties up front
            List<PropertyDescriptor> propDefs = new List<PropertyDescriptor>();
            // The second argument skips custom type descriptors, so only the container's own
            // reflected properties are collected, not the parameter descriptors.
            propDefs.AddRange(TypeDescriptor.GetProperties(mContainer, true).OfType<PropertyDescriptor>());

            // Example: "a, b\nc" splits on space, newline, return and comma, drops empty pieces
            // and gives [a, b, c]. An empty string gives an empty array, which removes every
            // parameter, while null takes the clearing branch.
            string[] nameList = propNames == null ? null : propNames.Split(' ', '\n', '\r', ',').Select(someStr => someStr.Trim()).Where(someStr => !string.IsNullOrEmpty(someStr)).ToArray();
            if (nameList == null)
            {
                bool needRefresh = mFakeProperties.Any();
                mFakeProperties.Clear();
                if (needRefresh)
                    TypeDescriptor.Refresh(mContainer);
                    
            }
            else
            {
                //		If this happens, something is broken. 
                var retainedPropNames = propDefs.Select(someProp => someProp.Name);
                // Names that clash with real properties of the container are rejected.
                var blacklist = nameList.Intersect(retainedPropNames).ToArray();
                if (blacklist.Any())
                    throw new InvalidOperationException(string.Format(LocalizeAdvancedToolkit.Pinboard_UpdateProplist_Property_name_s___0__is_are_already_used_and_not_allowed, string.Join(", ", blacklist)));
                if (nameList.Distinct().Count() != nameList.Length)
                    throw new InvalidOperationException(LocalizeAdvancedToolkit.Pinboard_UpdateProplist_Property_names_must_be_unique_);

                // update whatever is about to be retained
                string[] propsToCheck = mFakeProperties.Select(somePair => somePair.Name).ToArray();
                // Example: current [a, b], new [b, c]: a is removed, c is appended with a null
                // string-typed value, and b keeps its value and position.
                var namesToRemove = propsToCheck.Except(nameList).ToArray();

                var namesToAdd = nameList.Except(propsToCheck);
                mFakeProperties.RemoveAll(someTuple => namesToRemove.Contains(someTuple.Name));
                mFakeProperties.AddRange(namesToAdd.Select(someName => new NameValuePair { Name = someName, DataType = typeof(string) }));

                TypeDescriptor.Refresh(mContainer);
            }

            // Raised for every update, including a null update on an already empty list.
            ProplistChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> ProplistChanged;

        public void SetParameter<ParamType>(string name, ParamType value)
        {
            // Names are matched case-sensitively; an existing parameter only gets its value
            // replaced and keeps its recorded DataType.
            var myTuple = mFakeProperties.FirstOrDefault(someProp => someProp.Name == name);
            if (myTuple == null)
            {
                // A new parameter takes its type from the generic argument, and the list change is
                // announced as in UpdateProplist.
                myTuple = new NameValuePair() { Name = name, Value = value, DataType = typeof(ParamType) };
                mFakeProperties.Add(myTuple);
                TypeDescriptor.Refresh(mContainer);

                ProplistChanged?.Invoke(this, new EventArgs());
            }
            else
                myTuple.Value = value;
        }
    }
}
