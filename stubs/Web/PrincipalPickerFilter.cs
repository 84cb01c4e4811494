namespace Privobex.Web
{
    /// <summary>Which principals a <see cref="PrincipalPicker"/> offers.</summary>
    public enum PrincipalPickerFilter
    {
        UsersAndGroups,
        User,
        Users = User,
        JustUsers,
        Group
    }
}
