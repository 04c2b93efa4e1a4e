namespace Jose
{
    /// <summary>
    /// Represents how to map Json to objects and back.
    /// </summary>
    public interface IJsonMapper
    {
        /// <summary>
        /// Serialize an object to Json
        /// </summary>
        /// <returns></returns>
        string Serialize(object obj);

        /// <summary>
        /// Parse Json to an object of type T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json">Json</param>
        /// <returns>Parsed instance</returns>
        T Parse<T>(string json);
    }
}
