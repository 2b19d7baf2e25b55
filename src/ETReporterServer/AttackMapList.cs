using System.Collections.Generic;

namespace ETReporterServer
{
    /// <summary>
    /// List that stores attackmaps. This is because there can be several startnodes and each one needs to have an
    /// attackmap directed graph
    /// </summary>
    public class AttackMapList : System.Collections.CollectionBase
    {

        public void AddMap(AttackMap am)
        {
            // Adds and counts share the List.SyncRoot lock so maps added from several threads
            // don't corrupt the list.
            lock (List.SyncRoot)
            {
                List.Add(am);
            }
        }
        public int Size()
        {
            lock (List.SyncRoot)
            {
                return List.Count;
            }
        }

    }
}
