// A plain stand-in for Revit's API (rooms and MEP curves with their connectors), written for this
// project: Revit is not here. Only the members the add-in calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Connector
    {
        internal Connector(Element owner, XYZ origin) { Owner = owner; Origin = origin; }
        public Element Owner { get; }
        public XYZ Origin { get; }
        public bool IsConnected => AllRefs.Size > 0;
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
    }

    public class ConnectorSet : IEnumerable
    {
        internal readonly List<Connector> Items = new List<Connector>();
        public int Size => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ConnectorManager
    {
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; } = new ConnectorManager();
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
        public double Area { get; internal set; }
        public double Perimeter { get; internal set; }
        public double UnboundedHeight { get; internal set; }
    }
}
