/*
 * Wraps a list of objects of one type and exposes it as a list of column names plus a
 * two-dimensional table of values. The schema property lists the public fields and properties of
 * T. The data property builds one row per object from its public fields. Both skip members named
 * "type" and members whose first attribute is ScriptIgnore. MoneyData supplies JSON stringify and
 * parse through one shared serializer, plus a type property holding the runtime class name.
 */
namespace Talremex.MoneyManager
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Web.Script.Serialization;

    public class MoneyCollection<T> : MoneyData
    {
        private List<string> _schema = new List<string>();
        private object[,] _data;
        private MemberInfo[] members;
        [ScriptIgnore]
        public List<T> objlist = new List<T>();

        public MoneyCollection()
        {
            // Builds the schema from T at construction. collectionClassName holds the element
            // type's simple name, e.g. "MoneyTransaction".
            this.setSchema<T>();
            this.collectionClassName = typeof(T).Name;
        }

        public void Add(T t)
        {
            this.objlist.Add(t);
        }

        private void setData<Tp>()
        {
            int num = 0;
            // Rebuilt on every data get, with one row per object. Cells are filled from public
            // fields only, in the order reflection returns them.
            this._data = new object[this.objlist.Count, this._schema.Count];
            for (num = 0; num < this.objlist.Count; num++)
            {
                int index = 0;
                foreach (FieldInfo info in this.objlist[num].GetType().GetFields())
                {
                    if (info.Name != "type")
                    {
                        bool result = false;
                        try
                        {
                            // Only the first attribute is checked. A member with no attributes
                            // throws IndexOutOfRangeException here, which is caught and treated as
                            // not ignored.
                            result = info.GetCustomAttributes(true)[0].GetType().Name == "ScriptIgnoreAttribute";
                        }
                        catch
                        {
                        }
                        if (!result)
                        {
                            object obj2 = info.GetValue(this.objlist[num]);
                            // DateTime values become "s" (sortable) text and NaN doubles become
                            // "", so the table never holds a NaN.
                            if (info.FieldType.Name == "DateTime")
                            {
                                DateTime time = (DateTime)obj2;
                                obj2 = time.ToString("s");
                            }
                            else if ((info.FieldType.Name.ToLower() == "double") && double.IsNaN((double)obj2))
                            {
                                obj2 = "";
                            }
                            this._data[num, index] = obj2;
                            index++;
                        }
                    }
                }
            }
        }

        private void setSchema<Tp>()
        {
            this.members = typeof(Tp).GetMembers();
            // Cleared first so that repeated schema gets rebuild the list instead of appending
            // duplicates.
            this._schema.Clear();
            foreach (MemberInfo info in this.members)
            {
                if ((info.MemberType == MemberTypes.Field) || (info.MemberType == MemberTypes.Property))
                {
                    if (info.Name != "type")
                    {
                        try
                        {
                            if (info.GetCustomAttributes(true)[0].GetType().Name == "ScriptIgnoreAttribute")
                            {
                                continue;
                            }
                        }
                        catch
                        {
                        }
                        this._schema.Add(info.Name);
                    }
                }
            }
        }

        public string collectionClassName { get; set; }

        public List<string> schema
        {
            get
            {
                this.setSchema<T>();
                return this._schema;
            }
        }

        public object[,] data
        {
            get
            {
                this.setData<T>();
                return this._data;
            }
        }
    }

    public abstract class MoneyData
    {
        protected static CBJSONSerializer jsonSerializer = new CBJSONSerializer();

        protected MoneyData()
        {
        }

        public string stringify()
        {
            return jsonSerializer.Serialize(this);
        }

        public object parse(string str)
        {
            return jsonSerializer.Deserialize(str, base.GetType());
        }

        public string type
        {
            get
            {
                // Runtime class name with the generic arity marker removed, so
                // MoneyCollection<MoneyTransaction> reports "MoneyCollection".
                return base.GetType().Name.Replace("`1", "");
            }
        }
    }
}
