/*
 * Turns the grown branch tree of a VesselStructure into one CSG solid. ConstructVessel picks the
 * first unprocessed node in depth-first order from the root. ProcessBranch follows first children
 * from there into a chain, prefixed with the start's parent so the tube joins at the fork. Each
 * chain becomes rings of vertices around its nodes plus two cap centres, which VerticesToPolygons
 * stitches into triangles, and all chain solids are unioned into the result.
 */
using System.Collections.Generic;
using CSG;
using UnityEngine;

public class VesselMeshConstructor
{
    private VesselStructure vesselStructure;

    /// <summary>
    /// Number of vertices on each ring around a node, and the column count of the triangle strips.
    /// </summary>
    private int segments;
    
    public VesselMeshConstructor(VesselStructure structure, int segments)
    {
        this.vesselStructure = structure;
        this.segments = segments;
    }

    public CSGObject ConstructVessel()
    {
        var branchObjects = new List<CSGObject>();

        // A copy of the branch set, so chains can be ticked off without touching the structure;
        // the loop ends once every node has been taken into a chain.
        var unprocessedNodes = new List<VesselBranchNode>(vesselStructure.Branches);

        while (unprocessedNodes.Count > 0)
        {
            var firstNode = GetFirstUnprocessedNode(unprocessedNodes, vesselStructure.Root);
            var branchObject = ProcessBranch(unprocessedNodes, firstNode);

            // Null comes back for a lone root with no children; that node is still removed, so the
            // loop moves on.
            if (branchObject != null)
                branchObjects.Add(branchObject);
        }

        var sum = new CSGObject();

        foreach (var b in branchObjects)
            sum = sum.union(b);

        return sum;
    }

    private CSGObject ProcessBranch(List<VesselBranchNode> unprocessedNodes, VesselBranchNode start)
    {
        unprocessedNodes.Remove(start);
        var list = new List<VesselBranchNode>();

        if (start.Parent != null)
            list.Add(start.Parent);
        
        list.Add(start);
        
        GetChildBranch(start, list);

        if (list.Count < 2)
            return null;

        foreach (var node in list)
            unprocessedNodes.Remove(node);

        // One ring of segments vertices per node, then the bottom cap centre at
        // list.Count*segments and the top cap centre after it; with 3 nodes and 8 segments the
        // rings start at 0, 8 and 16 and the caps sit at 24 and 25.
        var vertices = new IVertex[list.Count * segments + 2];

        for (int i = 0; i < list.Count; i++)
        {
            Quaternion rotation;
            if (i == 0)
            {
                // The first ring faces the next node; its cap normal is the rotated down vector,
                // pointing away from the chain.
                var next = list[1].Position - list[0].Position;
                next.Normalize();
                rotation = Quaternion.FromToRotation(Vector3.up, next);
                vertices[list.Count * segments] = new Vertex(list[0].Position, rotation * Vector3.down);
            }
            else if (i == list.Count - 1)
            {
                // Down is mapped onto the direction back to the previous node, so rotated up
                // points away from it and serves as the top cap's outward normal.
                var previous = list[list.Count - 2].Position - list[list.Count - 1].Position;
                previous.Normalize();
                rotation = Quaternion.FromToRotation(Vector3.down, previous);
                vertices[list.Count * segments + 1] = new Vertex(list[list.Count - 1].Position, rotation * Vector3.up);
            }
            else
            {
                // Inner rings use the direction from the previous to the next node, so each ring
                // sits across the average of its two segments.
                var direction = list[i + 1].Position - list[i - 1].Position;
                direction.Normalize();
                rotation = Quaternion.FromToRotation(Vector3.up, direction);
            }
            
            FromNodeWithRotationAtIndex(vertices, list[i], rotation, i * segments);
        }

        var polygons = VerticesToPolygons(vertices, list.Count - 1);

        return CSGObject.fromPolygons(polygons);
    }

    private void FromNodeWithRotationAtIndex(IVertex[] vertices, VesselBranchNode node, Quaternion rotation, int index)
    {
        for (int i = 0; i < segments; i++)
        {
            // Walks the unit circle in the XZ plane; with 4 segments the points are (0,0,1),
            // (1,0,0), (0,0,-1) and (-1,0,0). The rotation turns that circle across the branch,
            // and scaling by Width gives a ring of that radius around the node.
            var percentage = (float) i/(float) segments;
            var angle = percentage*Mathf.PI*2f;
            var position = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            var normal = rotation*position;
            normal.Normalize();
            vertices[index + i] = new Vertex(normal * node.Width + node.Position, normal);
        }
    }

    private List<Polygon> VerticesToPolygons(IVertex[] vertices, int cylinderCount)
    {
        var result = new List<Polygon>();

        // Each tube joins ring yLayer to ring yLayer+1, and each column's quad is split into two
        // triangles; the modulo wraps column 7 back to column 0 when there are 8 segments.
        for (int yLayer = 0; yLayer < cylinderCount; yLayer++)
        {
            for (int xLayer = 0; xLayer < segments; xLayer++)
            {
                var poly1Vertices = new IVertex[3];
                poly1Vertices[0] = vertices[yLayer * segments + xLayer];
                poly1Vertices[1] = vertices[yLayer * segments + (xLayer + 1)%segments];
                poly1Vertices[2] = vertices[(yLayer + 1) * segments + (xLayer + 1)%segments];
                result.Add(new Polygon(poly1Vertices));
                
                var poly2Vertices = new IVertex[3];
                poly2Vertices[0] = poly1Vertices[0];
                poly2Vertices[1] = poly1Vertices[2];
                poly2Vertices[2] = vertices[(yLayer + 1) * segments + xLayer];
                result.Add(new Polygon(poly2Vertices));
            }
        }

        var bottomVertex = vertices[vertices.Length - 2];
        var topVertex = vertices[vertices.Length - 1];

        // The bottom fan takes ring 0 in reversed column order, so its triangles wind opposite to
        // the top fan on the last ring.
        for (int xLayer = 0; xLayer < segments; xLayer++)
        {
            var poly1Vertices = new IVertex[3];
            poly1Vertices[0] = bottomVertex;
            poly1Vertices[1] = vertices[(xLayer + 1) % segments];
            poly1Vertices[2] = vertices[xLayer];

            result.Add(new Polygon(poly1Vertices));

            var poly2Vertices = new IVertex[3];
            poly2Vertices[0] = topVertex;
            poly2Vertices[1] = vertices[cylinderCount * segments + xLayer];
            poly2Vertices[2] = vertices[cylinderCount * segments + (xLayer + 1) % segments];

            result.Add(new Polygon(poly2Vertices));
        }

        return result;
    }

    private void GetChildBranch(VesselBranchNode node, List<VesselBranchNode> childList)
    {
        if (node.Children.Count == 0)
            return;

        // Only the first child the enumerator yields continues the chain; other children stay
        // unprocessed and later start chains of their own from this node.
        using (var enumerator = node.Children.GetEnumerator())
        {
            enumerator.MoveNext();
            childList.Add(enumerator.Current);
            GetChildBranch(enumerator.Current, childList);
        }
    }

    private VesselBranchNode GetFirstUnprocessedNode(List<VesselBranchNode> unprocessedNodes, VesselBranchNode node)
    {
        // Pre-order search: a node wins over its descendants, and null means nothing unprocessed
        // lies in this subtree.
        if (unprocessedNodes.Contains(node))
            return node;

        foreach (var child in node.Children)
        {
            var foundChild = GetFirstUnprocessedNode(unprocessedNodes, child);

            if (foundChild != null)
                return foundChild;
        }

        return null;
    }

    private static void InsertAt(IVertex[] array, IVertex[] toBeInserted, int index)
    {
        if (array.Length < toBeInserted.Length + index)
            throw new System.ArgumentException("Array size is too small!");

        for (int i = 0; i < toBeInserted.Length; i++)
            array[index + i] = toBeInserted[i];
    }
}
