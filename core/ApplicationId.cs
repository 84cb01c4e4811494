namespace Privobex.BuildMaster
{
    /// <summary>
    /// An application, or no application (<see cref="Global"/>): the scope of an application page.
    /// </summary>
    public readonly struct ApplicationId
    {
        public ApplicationId(int id) => this.Id = id;

        public static ApplicationId Global => default;

        /// <summary>The application's id; 0 for <see cref="Global"/>.</summary>
        public int Id { get; }
        public bool IsGlobal => this.Id == 0;

        public override string ToString() => this.Id.ToString();
    }
}
