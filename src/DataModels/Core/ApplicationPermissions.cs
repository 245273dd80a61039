namespace DataModels.Core
{
    public static class ApplicationPermissions
    {
        // View and manage users, view and manage roles.
        private static readonly string[] AllPermissionValues = { "users.view", "users.manage", "roles.view", "roles.manage" };

        // The permission with that value, or null when there is none.
        public static string GetPermissionByValue(string permissionValue)
        {
            return AllPermissionValues.FirstOrDefault(p => p == permissionValue);
        }
    }
}
