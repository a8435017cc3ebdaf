/*
 * Stores graph nodes of named drafts in a SQLite table and finds them again by the directions of
 * their rays. Insert copies a GraphNode into a Node and packs its ray angles into a 32-bit mask of
 * 11.25-degree sectors. It then serializes the Node with protobuf and writes the mask, name, guid
 * and blob as one row. Select by rays builds a wider mask from the query rays and a tolerance, and
 * returns each stored node whose sector bits all fall inside it. Every database method clears
 * SQLConnection.Errors first, then sets the shared SQLParameter values and runs its command while
 * holding SQLConnection.LockObject.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Linq;

using System.Data.SQLite;
using ProtoBuf;
using DraftRecognizer.Utilities;
using System;

namespace PilotSearcher.SQL
{
  [ProtoContract]
  public class Node
  {
    /// <summary>
    /// Width in degrees of each of the 32 sectors that the ray hash maps onto its 32 bits.
    /// </summary>
    const double _sector = 11.25; //360 degrees / 32
    [ProtoMember(1)]
    double _centerX;
    [ProtoMember(2)]
    double _centerY;
    [ProtoMember(3)]
    double _leftUpX;
    [ProtoMember(4)]
    double _leftUpY;
    [ProtoMember(5)]
    double _rightDownX;
    [ProtoMember(6)]
    double _rightDownY;
    [ProtoMember(7)]
    List<double> _rays;
    [ProtoMember(8)]
    public string DraftName;
    [ProtoMember(9)]
    public int NodeId;
    [ProtoMember(10)]
    public double Probability;

    /// <summary>
    /// This field is not a ProtoMember, so it is left out of the blob. Select by rays fills it from
    /// the row's DraftGuid column, and a Node built by Insert leaves it null.
    /// </summary>
    public string DraftGuid;

    public Node()
    {
      _rays = new List<double>();
    }

    /// <summary>
    /// Copies iNode's rays into a new list, so later changes to iNode.Rays do not reach the stored
    /// Node.
    /// </summary>
    private Node(string iDraftName, int id, GraphNode iNode)
    {
      DraftName = iDraftName;
      NodeId = id;
      _centerX = iNode.Center.X;
      _centerY = iNode.Center.Y;
      _leftUpX = iNode.Box[0].X;
      _leftUpY = iNode.Box[0].Y;
      _rightDownX = iNode.Box[1].X;
      _rightDownY = iNode.Box[1].Y;

      _rays = new List<double>(iNode.Rays.Count);
      _rays.AddRange(iNode.Rays);

      Probability = iNode.Probability;
    }

    /// <summary>
    /// 'Normalizing' is required numbers from -180 to +180
    /// </summary>
    private int BuildRayHash()
    {
      return BuildRayHash(_rays, 0);
    }

    /// <summary>
    /// 'Normalizing' is required numbers from -180 to +180
    /// </summary>
    private static int BuildRayHash(List<double> iRays, double iTolerance)
    {
      List<double> norms = GraphNode.Normalize(iRays);
      int result = 0;
      foreach (double d in norms)
      {
        // The half-sector shift and the floor/ceil pair give each angle a span of sectors. For d =
        // 0 and tolerance 0, deg = 5.625, lowIndex = floor(0.5) = 0 and highIndex = ceil(0.5) = 1,
        // so bits 0 and 1 are set. With tolerance 10, lowIndex = floor(-0.389) = -1 and highIndex
        // = ceil(1.389) = 2, which sets bits 31, 0, 1 and 2.
        double deg = d + _sector / 2;
        int lowIndex = (int)Math.Floor((deg - iTolerance) / _sector);
        int highIndex = (int)Math.Ceiling((deg + iTolerance) / _sector);
        // Negative indexes wrap to the top of the mask: -1 sets bit 31, -2 sets bit 30, and the
        // range is clamped at -31 (bit 1). For d = -10 and tolerance 0, deg = -4.375 gives
        // lowIndex -1 and highIndex 0, so bits 31 and 0 are set.
        if (lowIndex < 0)
        {
          if (lowIndex < -(32 - 1))
            lowIndex = -31;
          for (int i = lowIndex; i < 0; i++)
            result |= (1 << (32 + i));
          lowIndex = 0;
        }
        // Indexes past 31 wrap to the bottom of the mask. An index of 32 sets bit 0, and 33 or
        // more sets bits 0 and 1, because highIndex is clamped to 33.
        if (highIndex > 32 - 1)
        {
          if (highIndex > 33)
            highIndex = 33;
          for (int i = 0; i < highIndex - 31; i++)
            result |= (1 << i);
          // The sectors from lowIndex up to the top bit are still set by the loop below.
          highIndex = 32 - 1;
        }
        for (int i = lowIndex; i <= highIndex; i++)
          result |= (1 << i);
      }
      return result;
    }

    /// <summary>
    /// Reverses the private constructor. Box must hold at least two points for the corner writes.
    /// </summary>
    public GraphNode BuildGraphNode()
    {
      GraphNode node = new GraphNode(new Point(_centerX, _centerY));
      node.Box[0].X = _leftUpX;
      node.Box[0].Y = _leftUpY;
      node.Box[1].X = _rightDownX;
      node.Box[1].Y = _rightDownY;
      node.Rays.AddRange(_rays);
      node.Probability = Probability;
      return node;
    }

    public byte[] Serialize()
    {
      using (MemoryStream stream = new MemoryStream())
      {
        Serializer.Serialize(stream, this);
        stream.Position = 0;
        return stream.ToArray();
      }
    }

    public static Node Deserialize(byte[] iData)
    {
      using (MemoryStream stream = new MemoryStream(iData))
      {
        return Serializer.Deserialize<Node>(stream);
      }
    }

    /// <summary>
    /// Build Node, compute its ray hash and insert it in database
    /// </summary>
    public static bool Insert(string iDatabase, Guid iGuid, string iDraftName, int id, GraphNode iNode)
    {
      SQLConnection.ResetErrors();
      Node node = new Node(iDraftName, id, iNode);
      // Stored rows use zero tolerance, so each ray marks only the sectors from its own floor/ceil
      // pair.
      int indexRays = node.BuildRayHash();
      byte[] data = node.Serialize();

      bool result;

      // The SQLParameter objects are static and shared by every caller. Their values must be set
      // and the command run under one hold of the lock, or another thread could overwrite a value
      // in between.
      lock (SQLConnection.LockObject)
      {
        SQLParameter.RayIndex.Value = indexRays;
        SQLParameter.DraftName.Value = iDraftName;
        SQLParameter.DraftGuid.Value = iGuid;
        SQLParameter.Data.Value = data;

        result = SQLConnection.ApplyCommand(
          iDatabase,
          SQLConnection.Command.InsertData,
          new SQLiteParameter[] {
            SQLParameter.RayIndex,
            SQLParameter.DraftName,
            SQLParameter.DraftGuid,
            SQLParameter.Data});
      }

      return result;
    }

    public static bool Delete(string iDatabase, string iDraftName)
    {
      SQLConnection.ResetErrors();
      bool result;
      lock (SQLConnection.LockObject)
      {
        SQLParameter.DraftName.Value = iDraftName;

        result = SQLConnection.ApplyCommand(
          iDatabase,
          SQLConnection.Command.DeleteDraftByName,
          SQLParameter.DraftName);
      }
      return result;
    }

    public static bool Delete(string iDatabase, Guid iGuid)
    {
      SQLConnection.ResetErrors();
      bool result;
      lock (SQLConnection.LockObject)
      {
        SQLParameter.DraftGuid.Value = iGuid;

        result = SQLConnection.ApplyCommand(
          iDatabase,
          SQLConnection.Command.DeleteDraftByGuid,
          SQLParameter.DraftGuid);
      }
      return result;
    }

    public static bool Select(string iDatabase, List<double> iRays, double iTolerance, out List<Node> oResults)
    {
      oResults = new List<Node>();
      SQLConnection.ResetErrors();

      //Find any set
      int indexRays = ~BuildRayHash(iRays, iTolerance);
      System.Data.DataTable table = null;
      lock (SQLConnection.LockObject)
      {
        // The parameter holds the inverted query mask. SelectByHash keeps rows where RaysHash &
        // ~mask is zero, which means every sector bit of the stored node lies inside the query's
        // tolerance-widened mask. A stored node with fewer rays can therefore match a query with
        // more rays.
        SQLParameter.RayIndex.Value = indexRays;

        if (!SQLConnection.Select(
          iDatabase,
          SQLConnection.Command.SelectByHash,
          SQLParameter.RayIndex,
          out table))
        {
          // SQLConnection.Select sets Errors on each failure path, so this normally returns false,
          // and oResults stays empty.
          return string.IsNullOrEmpty(SQLConnection.Errors);
        }
      }

      foreach (System.Data.DataRow row in table.Rows)
      {
        Node node = Node.Deserialize((byte[])row["Node"]);
        // The Node column must come back as a byte array for the cast to work. DraftGuid is read
        // from its own column because it is not in the blob.
        node.DraftGuid = row["DraftGuid"].ToString();
        oResults.Add(node);
      }

      return true;
    }

    public static bool Select(string iDatabase, Guid iGuid, out List<string> oResults)
    {
      oResults = new List<string>();
      SQLConnection.ResetErrors();

      System.Data.DataTable table = null;
      lock (SQLConnection.LockObject)
      {
        SQLParameter.DraftGuid.Value = iGuid;

        if (!SQLConnection.Select(
          iDatabase,
          SQLConnection.Command.SelectByGuid,
          SQLParameter.DraftGuid,
          out table))
        {
          return string.IsNullOrEmpty(SQLConnection.Errors);
        }
      }

      foreach (System.Data.DataRow row in table.Rows)
        oResults.Add(row["DraftName"].ToString());

      // Insert writes one row per node, so a guid with many nodes returns its draft name many
      // times; Distinct keeps one copy of each.
      oResults = oResults.Distinct().ToList();

      return true;
    }
  }


}
