namespace Privobex.BuildMaster
{
    /// <summary>
    /// An application, or no application (<see cref="Global"/>): the scope of an application page.
    /// </summary>
    public readonly struct ApplicationId
    {
        public ApplicationId(int id) => this.Id = id;
        /// <summary>The application of the id, else (no id) of the name.</summary>
        public ApplicationId(int? id, string name) => this.Id = id ?? new ApplicationId(name).Id;
        /// <summary>The application named <paramref name="name"/>.</summary>
        /// <exception cref="System.ArgumentException">No application has that name.</exception>
        public ApplicationId(string name) => this.Id = ApplicationCache.GetApplication(name)?.Application_Id ?? throw new System.ArgumentException("There is no application named " + name + ".", nameof(name));

        public static ApplicationId Global => default;

        /// <summary>The application's id; 0 for <see cref="Global"/>.</summary>
        public int Id { get; }
        public bool IsGlobal => this.Id == 0;
        public bool IsNotGlobal => this.Id != 0;
        /// <summary>The application's name; null for <see cref="Global"/> or an application that doesn't exist.</summary>
        public string Name => this.IsGlobal ? null : ApplicationCache.GetApplication(this.Id)?.Application_Name;

        public override string ToString() => this.Id.ToString();

        /// <summary>An application id is an int to the database and the pages; a null or 0 is <see cref="Global"/>.</summary>
        public static implicit operator int(ApplicationId id) => id.Id;
        /// <summary>As a nullable id (the form the database and the pages' optional arguments take), <see cref="Global"/> is null.</summary>
        public static implicit operator int?(ApplicationId id) => id.IsGlobal ? (int?)null : id.Id;
        public static implicit operator ApplicationId(int id) => new ApplicationId(id);
        public static implicit operator ApplicationId(int? id) => new ApplicationId(id.GetValueOrDefault());
    }
}
