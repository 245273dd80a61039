namespace DataModels.Core
{
    public static class ApplicationPermissions
    {
        public const string ViewUsers = "users.view";
        public const string ManageUsers = "users.manage";
        public const string ViewRoles = "roles.view";
        public const string ManageRoles = "roles.manage";

        public static readonly string[] AllPermissionValues = { ViewUsers, ManageUsers, ViewRoles, ManageRoles };

        // The permission with that value, or null when there is none.
        public static string GetPermissionByValue(string permissionValue)
        {
            return AllPermissionValues.FirstOrDefault(p => p == permissionValue);
        }
    }
}
