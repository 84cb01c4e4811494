/*
 * Query-string argument attributes that convert IDs between URL text and typed values. The first
 * handles integer-backed ApplicationId and RaftId values, and writes null for a global application
 * or an invalid raft ID. The second parses RaftItemId strings and can require a particular item
 * type. Any other target type throws InvalidOperationException.
 */
using System;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web
{
    public sealed class IdQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        protected override object ConvertFromString(Type targetType, string value)
        {
            int intValue;
            // The integer is parsed before the target type is checked, so a non-integer value
            // raises ArgumentException even when the type is unsupported.
            if (!Int32.TryParse(value, out intValue)) throw new ArgumentException("\"" + value + "\" is not an integer.");

            if (targetType == typeof(ApplicationId))
                return new ApplicationId(intValue);

            if (targetType == typeof(RaftId))
                return new RaftId(intValue);

            throw new InvalidOperationException("Can only convert to a RaftId or ApplicationId");
        }

        protected override string ConvertToString(object value)
        {
            if (value == null) return null;

            if (value is ApplicationId appId)
            {
                return appId.IsNotGlobal ? appId.Id.ToString() : null;
            }
            if (value is RaftId raftId)
            {
                return raftId.Valid ? raftId.Id.ToString() : null;
            }

            throw new InvalidOperationException("Can only convert to a RaftId or ApplicationId");
        }
    }

    public sealed class RaftItemIdQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        /// <summary>
        /// Nullable so that an unset ItemType can be told apart from the enum's default value; the
        /// getter hides that difference from callers.
        /// </summary>
        private RaftItemType? itemType;
        public RaftItemType ItemType
        {
            get => itemType ?? default;
            set => itemType = value;
        }
        
        protected override object ConvertFromString(Type targetType, string value)
        {
            if (targetType != typeof(RaftItemId)) throw new InvalidOperationException("Can only convert to a RaftItemId");

            // Optional arguments use TryParse and may yield null, while required ones use Parse.
            var raftItemId = this.IsOptional ? RaftItemId.TryParse(value) : RaftItemId.Parse(value);
            // The type check runs only when ItemType was set and a value was parsed, so a null
            // optional value passes.
            if (raftItemId != null && this.itemType != null && this.itemType != raftItemId.ItemType)
                throw new InvalidOperationException($"ItemType must be {this.itemType}");

            return raftItemId;
        }

        protected override string ConvertToString(object value)
        {
            if (value == null) return null;
            // A non-null value of any other type makes this cast throw InvalidCastException.
            var raftItemId = (RaftItemId)value;
            return raftItemId.ToString();
        }
    }
}
