// Replacement for the outside Privobex.Data library: the database's Y/N indicator.
namespace Privobex.Data
{
    public readonly struct YNIndicator
    {
        private readonly bool value;

        private YNIndicator(bool value) => this.value = value;

        public static YNIndicator Yes => new YNIndicator(true);
        public static YNIndicator No => new YNIndicator(false);

        public static explicit operator YNIndicator(bool value) => new YNIndicator(value);
        public static explicit operator bool(YNIndicator value) => value.value;

        /// <summary>An indicator where a nullable flag is expected (as a procedure's optional filter).</summary>
        public static implicit operator bool?(YNIndicator value) => value.value;

        public static YNIndicator True => Yes;
        public static YNIndicator False => No;
        /// <summary>"Y" (any case) is yes; anything else is no.</summary>
        public static implicit operator YNIndicator(string value) => new YNIndicator(string.Equals(value, "Y", System.StringComparison.OrdinalIgnoreCase));

        public static bool operator ==(bool a, YNIndicator b) => a == b.value;
        public static bool operator !=(bool a, YNIndicator b) => a != b.value;
        public static bool operator ==(YNIndicator a, bool b) => a.value == b;
        public static bool operator !=(YNIndicator a, bool b) => a.value != b;
        public static bool operator &(YNIndicator a, bool b) => a.value & b;
        public static bool operator &(bool a, YNIndicator b) => a & b.value;
        public static bool operator |(YNIndicator a, bool b) => a.value | b;
        public static bool operator |(bool a, YNIndicator b) => a | b.value;
        public override bool Equals(object obj) => obj is YNIndicator other && other.value == this.value;
        public override int GetHashCode() => this.value.GetHashCode();

        public override string ToString() => this.value ? "Y" : "N";
    }
}
