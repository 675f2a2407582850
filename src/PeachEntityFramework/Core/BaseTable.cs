using System;
using System.Collections.Concurrent;
using PeachEntityFramework.Core;
using Peach.Entity.Framework.Core.Core.Helpers;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using PeachEntityFramework.Core.Helpers;

namespace PeachEntityFramework.Core
{
    public class BaseTable<T> : Query<T>, IEntity<T>
    {
        protected object FieldSetup;

        /// <summary>
        /// Maps this.field to the provided object. Used for chaining.
        /// </summary>
        /// <param name="field"></param>
        public void MapFields(object field)
        {
            FieldSetup = field;
        }

        public void AfterInsert(IEnumerable<T> inserted)
        {
            ThreadPool.QueueUserWorkItem(OnAfterInserted, inserted);
        }

        private void OnAfterInserted(object state)
        {
            // The handler is found by name as a static non-public field on T, so renaming Inserted
            // on the entity silently turns the event off. The static field is read with Provider
            // as the target, which reflection ignores for static fields.
            var field = typeof(T).GetField("Inserted", BindingFlags.Static | BindingFlags.NonPublic);
            if (field?.GetValue(Provider) is MulticastDelegate action)
            {
                // DynamicInvoke passes (Provider, inserted entities), so the delegate must take
                // exactly those two arguments; a failing handler is written to the log, as nothing
                // on the pool thread could catch it.
                try
                {
                    action.DynamicInvoke(Provider, state);
                }
                catch (Exception ex)
                {
                    Provider.Log?.WriteLine(ex.ToString());
                }
            }
        }

        public void AfterterUpdated(IEnumerable<T> inserted)
        {
            ThreadPool.QueueUserWorkItem(OnAfterUpdated, inserted);
        }

        private void OnAfterUpdated(object state)
        {
            // Same lookup as OnAfterInserted, using the static field named Updated.
            var field = typeof(T).GetField("Updated", BindingFlags.Static | BindingFlags.NonPublic);
            if (field?.GetValue(Provider) is MulticastDelegate action)
            {
                try
                {
                    action.DynamicInvoke(Provider, state);
                }
                catch (Exception ex)
                {
                    Provider.Log?.WriteLine(ex.ToString());
                }
            }
        }

        public DBContextProvider Provider { get; }
        public BaseTable(IDBContextProvider provider) : base((QueryProvider)provider)
        {
            Provider = (DBContextProvider)provider;
        }

        private bool _identityInsert;

        public bool IdentityInsert
        {
            get { return _identityInsert; }
            set
            {
                _identityInsert = value;
            }
        }

        public BaseTable(IDBContextProvider provider, Expression expression) : base((QueryProvider)provider, expression)
        {
            Provider = (DBContextProvider)provider;
        }

        /// <summary>
        /// Inserts a new entity
        /// </summary>
        /// <param name="entity">The entity to be inserted</param>
        /// <returns>Returns the same entity after it is inserted for you to work with</returns>
        public T Add(T entity)
        {
            // Add sends a one-element array through AddRange, so it gets the same insert path and
            // after-insert event; First() takes the single entity back from the result.
            return AddRange(new[] { entity }).First();
        }

        /// <summary>
        /// Inserts a series of new entities
        /// </summary>
        /// <param name="items">The entities to be inserted</param>
        /// <returns>Returns the same entity after it is inserted for you to work with</returns>
        private IEnumerable<T> Add(params T[] items)
        {
            return AddRange(items);
        }

        /// <summary>
        /// Inserts a series of new entities
        /// </summary>
        /// <param name="entities">The entities to be inserted</param>
        /// <returns>Returns the same entity after it is inserted for you to work with</returns>
        public IEnumerable<T> AddRange(IEnumerable<T> entities)
        {
            // Materialising once keeps a lazy sequence from being enumerated again by the insert
            // helper and the event handler, which could re-run a query or produce different items.
            entities = entities.ToArray();
            var inserted = Provider.InsertHelper<T>(IdentityInsert).AddRange(this, entities);
            // The event is queued on the thread pool, so handlers run after this call returns, and
            // any exception they throw goes to the log, not to the caller.
            AfterInsert(inserted);
            return inserted;
        }

        public IEnumerable<T> BulkInsert(IEnumerable<T> entities)
        {
            entities = entities.ToArray();
            var insertHelper = Provider.InsertHelper<T>(IdentityInsert);
            var dataTable = insertHelper.BulkInsert(this, entities);
            var entityList = entities.ToList();
            // The rows come back in the reverse of the order given, so the list is reversed before
            // row i is matched to entity i. If that order changes, keys land on the wrong
            // entities.
            entityList.Reverse();

            var primaryKeys = TableManager.GetPrimaryKeys<T>();
            for (var i = 0; i < entityList.Count; i++)
            {
                // Each primary key property gets its own column of the row, in key order.
                foreach (var primaryKey in primaryKeys)
                {
                    primaryKey.SetValue(entityList[i], dataTable.Rows[i][Array.IndexOf(primaryKeys, primaryKey)]);
                }
            }

            AfterInsert(entities);
            return entities;
        }

        /// <summary>
        /// Removes the provided entities from the database.
        /// </summary>
        /// <param name="entities">The entities to be removed</param>
        /// <returns>True if successful</returns>
        public bool Remove(params T[] entities)
        {
            return Provider.DeleteHelper<T>().Remove(entities);
        }

        /// <summary>
        /// Removes the provided entities from the database.
        /// </summary>
        /// <param name="entities">The entities to be removed</param>
        /// <returns>True if successful</returns>
        public bool Remove(IEnumerable<T> entities)
        {
            entities = entities.ToArray();
            return Provider.DeleteHelper<T>().Remove(entities);
        }

        /// <summary>
        /// Nullable&lt;T&gt; counts as numeric when its underlying type does. bool, char and enums
        /// do not.
        /// </summary>
        public static bool IsNumericType(Type type)
        {
            if (type == null)
            {
                return false;
            }

            var typeCode = Type.GetTypeCode(type);
            switch (typeCode)
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                case TypeCode.Object:
                    return type.IsGenericType &&
                        type.GetGenericTypeDefinition() == typeof(Nullable<>) &&
                        IsNumericType(Nullable.GetUnderlyingType(type));
                default:
                    return false;
            }
        }

        public static bool IsNullOrDefault(object argument)
        {
            if (argument == null)
            {
                return true;
            }

            var type = argument.GetType();

            // A bool is never treated as unset, so false counts as a real value.
            if (type == typeof(bool))
            {
                return false;
            }

            if (type.IsValueType)
            {
                var obj = Activator.CreateInstance(type);


                // A numeric zero is treated as set, so 0 reaches the foreign-key check in Validate
                // rather than the default-value path. Only non-numeric defaults, such as
                // Guid.Empty or DateTime.MinValue, report true.
                if (IsNumber(argument) && argument.Equals(obj))
                {
                    return false;
                }


                return argument.Equals(obj);
            }

            return false;
        }

        public static bool IsNumber(object value)
        {
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                  || value is decimal;
        }

        /// <summary>
        /// Validates the specified record based on table defined validation for types.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <returns></returns>
        public Dictionary<string, string> Validate(T record)
        {

            var fieldFailures = new Dictionary<string, string>();
            // Primary keys are skipped. A property whose value is null or the default falls back
            // to the column's DefaultValue, and it only fails when that default is the text "null"
            // on a non-nullable property.
            foreach (var memb in TableManager.EntityTypeInfo<T>().PropertyInformation)
            {
                if (memb.PrimaryKey != null) 
                    continue;

                var val = memb.GetValue(record);
                if (IsNullOrDefault(val))
                {
                    val = memb.Collumn.DefaultValue;
                    if (!memb.IsNullable && (string)val == "null")
                    {
                        fieldFailures[memb.Name] = memb.Name + " cannot be empty";
                    }
                }
                else
                {
                    if (memb.PropertyType.IsEnum)
                    {
                        // Enums are turned into int so that the zero check below treats them as
                        // numbers. For example, an enum whose value is 0 on a required foreign key
                        // fails.
                        val = Convert.ToInt32(val);
                    }

                    if (IsNumber(val) && Convert.ToDouble(val) == 0 && memb.ForeignKey != null && !memb.IsNullable)
                    {
                        fieldFailures[memb.Name] = memb.Name + " cannot be empty";
                    }
                }
            }


            return fieldFailures;
        }

        /// <summary>
        /// Updates existing entities.
        /// </summary>
        /// <param name="entities">The entities to be updated</param>
        public void Update(params T[] entities)
        {
            Provider.UpdateHelper<T>().Update(entities);
            AfterterUpdated(entities);
        }

        public void Update(T model, Expression<Func<T, dynamic>> updateFields)
        {
            UpdatePartial(new[] { model }, updateFields);
        }

        public void UpdatePartial(T model, Expression<Func<T, dynamic>> updateFields)
        {
            UpdatePartial(new[] { model }, updateFields);
        }

        public void UpdatePartial(T model, string[] properties)
        {
            UpdatePartial(new[] { model }, properties);
        }

        public void UpdatePartial(T[] models, Expression<Func<T, dynamic>> updateFields)
        {
            var properties = GetMemberNames(updateFields);
            Provider.UpdateHelper<T>().UpdatePartial(models, properties);
            // The event receives the same array that was passed in, so handlers see the models as
            // they are after the update.
            AfterterUpdated(models);
        }

        public void UpdatePartial(IEnumerable<T> models, Expression<Func<T, dynamic>> updateFields)
        {
            var properties = GetMemberNames(updateFields);
            UpdatePartial(models, properties);
        }

        public void UpdatePartial(IEnumerable<T> models, string[] properties)
        {
            // Materialised once, so the event gets the same models that were updated.
            var updated = models.ToArray();
            Provider.UpdateHelper<T>().UpdatePartial(updated, properties);
            AfterterUpdated(updated);
        }

        /// <summary>
        /// This gives names for `x =&gt; new { x.A, x.B }` (A, B), for `x =&gt; x.A` (A), or for a
        /// member boxed by a cast to dynamic. Any other shape gives an empty array.
        /// </summary>
        public string[] GetMemberNames<T>(Expression<Func<T, dynamic>> expression)
        {
            var list = new List<string>();

            //Test to see if the expression is a NewExpression;
            if (expression.Body is NewExpression newExp)
            {
                list.AddRange(newExp.Members.Select(member => member.Name));
            }
            //Test to see if the expression is a MemberExpression
            else if (expression.Body is MemberExpression memberExp)
            {
                list.Add(memberExp.Member.Name);
            }
            //Test to see if the expression is a Unary but to a Member Expression (for value types that are object mapped)
            else if (expression.Body is UnaryExpression unaryExpression)
            {
                if (unaryExpression.Operand is MemberExpression operand)
                {
                    list.Add(operand.Member.Name);
                }
            }

            return list.ToArray();
        }


        public IUpdateHelper<T> BeginUpdate(params T[] entities)
        {
            return Provider.UpdateHelper<T>().BeginUpdate(entities);
        }

        /// <summary>
        /// Updates existing entities.
        /// </summary>
        /// <param name="entities">The entities to be updated</param>
        public void Update(IEnumerable<T> entities)
        {
            Update(entities.ToArray());
        }

        /// <summary>
        /// Configures the Table to Insert the Identity value when using the insert statement
        /// </summary>
        public void IdentityInsertOn()
        {
            IdentityInsert = true;
        }

        /// <summary>
        /// Configures the Table to not Insert the Identity value when using the insert statement
        /// </summary>
        public void IdentityInsertOff()
        {
            IdentityInsert = false;
        }

        public override string ToString()
        {
            var name = TableManager.GetTableName<T>();
            return "Table(" + name + ")";
        }
    }
}
