namespace ETReporterServer
{
    /// <summary>
    /// Attackmap is a structure that holds a DAG of a single map. There could be more than one attack map so there is an array of attackmaps.
    /// Nodes is all the nodes in the attack graph
    /// Edges stores the pair of nodes that are edges in the attack graph
    /// </summary>
    public class AttackMap
    {
        public string[] Nodes;
        public Edge[] Edges;
        /// <summary>
        /// Nodes and Edges stay null until a caller assigns them; the constructor sets neither.
        /// </summary>
        public AttackMap()
        {


        }
    }
}
