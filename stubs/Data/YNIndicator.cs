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

        public override string ToString() => this.value ? "Y" : "N";
    }
}
