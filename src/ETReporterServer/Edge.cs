namespace ETReporterServer
{
    /// <summary>
    /// An edge structure contains a from node that has an edge to the to node. Set up in as struct rather than class 
    /// because there will be very many edges.
    /// </summary>
    public struct Edge
    {
        /// <summary>
        /// A default Edge has both ends null; copies are by value.
        /// </summary>
        public string From;
        public string To;

       
    }
}
