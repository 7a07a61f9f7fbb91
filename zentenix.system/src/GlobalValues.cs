namespace zentenix.system
{
    public static class GlobalValues
    {
        /// <summary>
        /// SameSite attribute given to the session cookie; Disabled writes none.
        /// </summary>
        public enum CookieSameSitePolicy
        {
            Disabled = 0,
            Strict = 1,
            Lax = 2,
            None = 3
        }
    }
}
