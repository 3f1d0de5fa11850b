namespace EvteTix.ConnectedComponents;

/// <summary>
/// Union-Find (Disjoint Set Union) data structure with path compression
/// and union by rank for connected-component extraction.
/// </summary>
internal class UnionFind
{
    private readonly int[] m_parent;
    private readonly int[] m_rank;

    /// <summary>
    /// Initializes a new Union-Find with the specified number of elements.
    /// Each element starts in its own singleton set.
    /// </summary>
    public UnionFind(int size)
    {
        // Every element starts as its own parent and root with rank 0.
        m_parent = new int[size];
        m_rank = new int[size];
        // ComponentCount is decremented only by unions that join two different sets.
        ComponentCount = size;
        for (int i = 0; i < size; i++)
            m_parent[i] = i;
    }

    /// <summary>Number of distinct disjoint sets (components).</summary>
    public int ComponentCount { get; private set; }

    /// <summary>
    /// Finds the root representative for the set containing <paramref name="x"/>.
    /// Uses path compression to amortize future find operations to nearly O(1).
    /// </summary>
    public int Find(int x)
    {
        // Recursive path compression can reach a depth equal to tree height; union by rank keeps
        // that height logarithmic in size.
        if (m_parent[x] != x)
            m_parent[x] = Find(m_parent[x]);
        return m_parent[x];
    }

    /// <summary>
    /// Merges the sets containing <paramref name="x"/> and <paramref name="y"/>.
    /// Uses union by rank to keep tree depth minimal.
    /// </summary>
    public void Union(int x, int y)
    {
        int rootX = Find(x);
        int rootY = Find(y);
        if (rootX == rootY)
            return;

        // The lower-rank root goes under the higher one; rank grows only when two equal ranks
        // meet.
        if (m_rank[rootX] < m_rank[rootY])
        {
            m_parent[rootX] = rootY;
        }
        else if (m_rank[rootX] > m_rank[rootY])
        {
            m_parent[rootY] = rootX;
        }
        else
        {
            m_parent[rootY] = rootX;
            m_rank[rootX]++;
        }

        ComponentCount--;
    }

    /// <summary>Returns true if <paramref name="x"/> and <paramref name="y"/> are in the same set.</summary>
    public bool Connected(int x, int y) => Find(x) == Find(y);
}
