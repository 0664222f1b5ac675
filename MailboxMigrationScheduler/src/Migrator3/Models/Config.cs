namespace Migrator3.Models
{
    /// <summary>
    /// One configurable setting; IsRequired is an int flag, and OrderBy sets its position among the
    /// settings of a section.
    /// </summary>
    public class Config
    {
        public int Id { get; set; }
        public int ConfigSectionId { get; set; }
        public string Name { get; set; } // Name of the settings to bind.
        public string DisplayName { get; set; } // Text to display as Label.
        public string Value { get; set; }// Vale of the setting to be bind.
        public string ConrtolType { get; set; }
        public int IsRequired { get; set; }
        public string Bind { get; set; }
        public int OrderBy { get; set; }

    }
}
