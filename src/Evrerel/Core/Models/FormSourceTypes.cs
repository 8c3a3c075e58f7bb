namespace Evrerel.Core.Models
{
    public enum FormSourceTypes
    {
        /// <summary>
        /// the form is kept in its own tables
        /// </summary>
        Self
    }
}
