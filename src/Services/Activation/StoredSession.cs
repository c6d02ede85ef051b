namespace IxroVio.Services.Activation
{
    /// <summary>
    /// The signed in account as the desktop keeps it locally.
    /// </summary>
    public sealed record StoredSession(
        Guid ShopId,
        string ShopName,
        Guid MemberId,
        string Role,
        IReadOnlyList<string> Permissions,
        bool HasBooks = false)
    {
        /// <summary>
        /// Ordinal comparison, so "owner" or "OWNER" is not an owner.
        /// </summary>
        public bool IsOwner => string.Equals(Role, "Owner", StringComparison.Ordinal);

        /// <summary>
        /// The same question the server asks, so this answer matches the one that
        /// comes back with the next sync.
        /// </summary>
        public bool Can(string permission)
            => IsOwner
                || Permissions.Contains(permission, StringComparer.Ordinal);
    }
}
