/*
 * Holds a user's name, display name and email, password and salt bytes, and whether a password
 * change is required.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Users
    {
        public string User_Name { get; set; }
        public string Display_Name { get; set; }
        public string Email_Address { get; set; }
        public byte[] Password_Bytes { get; set; }
        public byte[] Salt_Bytes { get; set; }
        public bool Password_Change_Required { get; set; }
    }
}
