/*
 * Builds a case-insensitive catalog of API methods by pairing stored-procedure metadata read from
 * the database with the public static DB methods of the same name, and calls them by reflection.
 * Both lookups are built lazily, once per process. A caller picks an entry from Methods and reads
 * Parameters and ReturnType to shape a request or response. It then calls Invoke with a
 * name-to-value dictionary, which MapArguments puts into the method's parameter order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Web.Handlers.Api;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodInfo
    {
        /// <summary>
        /// Built on the first read of Methods. Lazy defers the factory, so allDbMethods is ready by
        /// then even though it is declared later. With the default Lazy mode, an exception from the
        /// factory is cached and rethrown on every later read.
        /// </summary>
        private static Lazy<ReadOnlyDictionary<string, ApiMethodInfo>> allMethods = new Lazy<ReadOnlyDictionary<string, ApiMethodInfo>>(GetApiMethods);
        private static Lazy<ReadOnlyDictionary<string, MethodInfo>> allDbMethods = new Lazy<ReadOnlyDictionary<string, MethodInfo>>(GetDbMethods);

        private ApiMethodInfo(StoredProcInfo info)
        {
            this.Description = info.Description_Text;
            this.Remarks = info.Remarks_Text;
            // Throws KeyNotFoundException when no non-obsolete public static DB method matches the
            // procedure name, and that aborts building the whole catalog.
            this.Method = allDbMethods.Value[info.StoredProc_Name];
            // A CSV such as "Id,Name" yields two names, matched to parameter names
            // case-insensitively; a null CSV marks no parameter as output.
            var outParams = info.OutputPropertyNames_Csv?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            this.Parameters = Array.AsReadOnly(
                this.Method.GetParameters()
                    .Select(p => new ApiMethodParameterInfo(p, outParams?.Contains(p.Name, StringComparer.OrdinalIgnoreCase) == true))
                    .ToArray()
            );
        }

        public static ReadOnlyDictionary<string, ApiMethodInfo> Methods => allMethods.Value;
        public string Name => this.Method.Name;
        public string Description { get; }
        public string Remarks { get; }
        public MethodInfo Method { get; }
        /// <summary>
        /// The checks run in order: a void method is Void, an exact IList&lt;T&gt; return is Table,
        /// a type nested in DB.Outputs is Set, a type in the tables namespace is Row, and anything
        /// else falls to OutParameter.
        /// </summary>
        public ApiMethodReturnType ReturnType
        {
            get
            {
                var type = this.Method.ReturnType;
                if (type == typeof(void))
                    return ApiMethodReturnType.Void;
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
                    return ApiMethodReturnType.Table;
                if (type.IsNested && type.DeclaringType == typeof(DB.Outputs))
                    return ApiMethodReturnType.Set;
                if (type.Namespace == typeof(Data.Tables.ApiKeys).Namespace)
                    return ApiMethodReturnType.Row;

                return ApiMethodReturnType.OutParameter;
            }
        }
        public ReadOnlyCollection<ApiMethodParameterInfo> Parameters { get; }

        public object Invoke(IReadOnlyDictionary<string, object> args)
        {
            var invokeArgs = this.MapArguments(args);
            try
            {
                return this.Method.Invoke(null, invokeArgs);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper so callers catch the DB method's own exception
                // type.
                throw ex.InnerException;
            }
        }

        private static ReadOnlyDictionary<string, MethodInfo> GetDbMethods()
        {
            // Overloads are grouped by exact name and only the first of each group is kept; two
            // names that differ only in case make ToDictionary throw.
            var overloads = typeof(DB).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.GetCustomAttribute<ObsoleteAttribute>() == null)
                .GroupBy(m => m.Name);

            return new ReadOnlyDictionary<string, MethodInfo>(
                overloads
                    .ToDictionary(m => m.Key, m => m.First(), StringComparer.OrdinalIgnoreCase)
            );
        }

        private static ReadOnlyDictionary<string, ApiMethodInfo> GetApiMethods()
        {
            var sprocs = new DbContext().GetStoredProcInfo()
                .Where(s => !s.Internal_Indicator)
                .Select(s => new ApiMethodInfo(s));

            return new ReadOnlyDictionary<string, ApiMethodInfo>(
                sprocs.ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase)
            );
        }
        private object[] MapArguments(IReadOnlyDictionary<string, object> args)
        {
            var methodParameters = this.Method.GetParameters();
            var invokeArgs = new object[methodParameters.Length];
            for (int i = 0; i < methodParameters.Length; i++)
            {
                var currentParameter = methodParameters[i];
                // The lookup uses the caller dictionary's own comparer; an absent argument takes
                // the parameter's declared default, or null when it has none.
                if (!args.TryGetValue(currentParameter.Name, out var argValue))
                {
                    if (currentParameter.HasDefaultValue)
                        argValue = currentParameter.DefaultValue;
                    else
                        argValue = null;
                }

                invokeArgs[i] = argValue;
            }

            return invokeArgs;
        }

        private sealed class DbContext : BuildMasterDatabaseContext
        {
            public DbContext()
                : base(false)
            {
            }

            public IEnumerable<StoredProcInfo> GetStoredProcInfo()
            {
                return StrongDataReader.Read<StoredProcInfo>(this.Execute("__BuildMaster_GetStoredProcInfo"));
            }
        }
    }
}
