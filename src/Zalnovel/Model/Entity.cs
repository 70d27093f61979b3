namespace Zalnovel.Model
{
    /// <summary>
    /// A named element of the program model.
    /// </summary>
    class Entity
    {
        public string Name { get; set; }
    }
}
