namespace DbUp.Engine
{
    /// <summary>
    /// A script's Name is its embedded resource name, which the journal stores.
    /// </summary>
    public class SqlScript
    {
        public SqlScript(string name, string contents)
        {
            Name = name;
            Contents = contents;
        }

        public string Name { get; private set; }
        public string Contents { get; private set; }
    }
}
