namespace DalnoLia.Settings
{
    /// <summary>
    /// Languages Descriptions Class
    /// </summary>
    /// <param name="strName">Name</param>
    /// <param name="strDescription">Description</param>
    /// <param name="strTranslator">Translator</param>
    public class LangDescriptions(string Name, string Description, string Translator)
    {
        /// <summary>
        /// Display name of the language, also the value compared against the Language setting
        /// default.
        /// </summary>
        public string strName { get; set; } = Name;

        public string strDescription { get; set; } = Description;

        public string strTranslator { get; set; } = Translator;
    }
}
