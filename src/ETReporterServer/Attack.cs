using System;
using System.Collections.Generic;
using System.Collections;

namespace ETReporterServer
{
    /// <summary>
    /// Builds attack maps from the links and first-seen times that Form1 collects.
    /// </summary>
    class Attack
    {
        /// <summary>
        /// Returns null when there are no IPs or no links. Link keys are "from-to", and IPState
        /// holds each IP's earliest time as a DateTime binary long.
        /// </summary>
        public static AttackMapList GetAttackMap(Hashtable LinkList,Hashtable IPState)
        {
            AttackMapList AMapList = new AttackMapList();
           
            if (IPState.Count == 0)
                return null;

            //store all keys in arrays
            string[] nodes = new string[IPState.Count];
            IPState.Keys.CopyTo(nodes, 0);
            string [] links = new string[LinkList.Count];
            LinkList.Keys.CopyTo(links, 0);
            
            //look for edges that contain sourceip and also where destination ip has a timestamp 
            //greater than source ip
            if (links.Length == 0)
                return null;

            Edge[] edges = new Edge[links.Length];
                    
            int counter = 0;
            string[] tokens;
            foreach (string link in links)
            {
                // The key "remoteIP-HostIP" gives From = remote and To = host. A key with no '-'
                // makes tokens[1] throw, and parts after a second '-' are ignored.
                tokens = link.Split('-');
                // Elements are written in place, so Edge must be a value type; with a reference
                // type these slots would be null.
                edges[counter].From = tokens[0];
                edges[counter].To = tokens[1];
                counter++;
            }
            if (counter == 0)
                return null;
            
            
            
            Edge[] finaledge = new Edge[edges.Length];
            //verify that all the from have times from to have times lower than to.
            //additionally limit the set to be set of edges that is able to be reached counter resets to counter
            //of finaledges
            int edgecounter = 0;
            for (int i = 0; i < counter; i++)
            {
                if (!IPState.Contains(edges[i].From))
                    continue;
                if (!IPState.Contains(edges[i].To))
                    continue;
                // An edge survives only if its source was seen no later than its target, and equal
                // times are kept. With A at 10:00 and B at 10:05, A-B is kept and B-A is dropped.
                if (DateTime.FromBinary((long)IPState[edges[i].From]) > DateTime.FromBinary((long)IPState[edges[i].To]))
                    continue;
                finaledge[edgecounter]=edges[i];
                edgecounter++;
            }
            if (finaledge.Length == 0)
                return null;
            
            // Every target of a surviving edge has a parent. Only the keys matter; the values stay
            // null.
            Hashtable hasParent = new Hashtable();
            for (int i = 0; i < edgecounter; i++)
                hasParent[finaledge[i].To] = null; 
            
            //go through each node and see if it has any parents 
            //if it has no parents then it is a root node so create an attackmap for that starting node.
            
            for (int i = 0; i < nodes.Length; i++)
            {
                // Roots are visited in Hashtable key order, not arrival order.
                if (!hasParent.Contains(nodes[i]))
                {    
                    // Arrays are sized for the worst case. Unused slots stay null or default, and
                    // Form1 skips them.
                    string[] NodeList = new string[nodes.Length]; 
                    Edge[] EdgeList = new Edge[finaledge.Length];
                    int ECounter=0;
                    int NCounter = 1;
                    Hashtable hNodeList = new Hashtable();

                    NodeList[0] = nodes[i];
                    Queue bfsqueue = new Queue();
                    bfsqueue.Enqueue(nodes[i]);

                    // This is a breadth-first walk, and hNodeList stops a node being added twice.
                    // Edges A->B, B->C and A->C give nodes A, B, C and edges A->B, A->C.
                    while(bfsqueue.Count > 0)
                    {

                        //go through all the edges in the edgelist.
                        //if the from is np than add the to to the queue and add the
                        //edge, and the node to the nodelist
                        string cnode = (string)bfsqueue.Dequeue();
                        // Slots past edgecounter have a null From, so they never match.
                        for (int j = 0; j < finaledge.Length; j++)
                        {
                            if (finaledge[j].From == cnode && !hNodeList.Contains(finaledge[j].To))
                            {
                                hNodeList.Add(finaledge[j].To, null);
                                EdgeList[ECounter]=finaledge[j];
                                ECounter++;
                                NodeList[NCounter] = finaledge[j].To;
                                bfsqueue.Enqueue(finaledge[j].To);
                                NCounter++;
                            }
                           
                        }

                    }
                    AttackMap AM = new AttackMap();
                    AM.Edges = EdgeList;
                    AM.Nodes = NodeList;
                    AMapList.AddMap(AM);
                }
            }
            return AMapList;
        }
    }
}
