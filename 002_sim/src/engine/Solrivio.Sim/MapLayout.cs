/*
 * Holds a map as plain lists that each Add helper appends to, with nothing checked or
 * deduplicated. Solid, decor and ladder boxes all go into the one Boxes list. A CollisionWorld
 * built from the layout keeps only the solid- and ladder-kind boxes. Spawns, markers, routes,
 * navigation links and points of interest are stored exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    public struct SpawnPoint
    {
        public Vector3 Position;
        public float YawDeg;

        public SpawnPoint(Vector3 position, float yawDeg) { Position = position; YawDeg = yawDeg; }
    }

    public struct RouteWaypoint
    {
        public Vector3 Position;
        public bool Jump;

        /// <summary>
        /// The jump flag defaults to false, so only waypoints that set it are marked.
        /// </summary>
        public static RouteWaypoint At(float x, float y, float z, bool jump = false)
            => new RouteWaypoint { Position = new Vector3(x, y, z), Jump = jump };
    }

    public sealed class RouteDef
    {
        public string Name;
        public RouteWaypoint[] Waypoints;
        public float MaxSeconds;
        public bool TwoWay;
        public string Notes;
    }

    public sealed class NavLinkDef
    {
        public string Name;
        public NavLinkKind Kind;
        public Vector3 Start;
        public Vector3 End;
        public Vector3[] Via;
        public float Width;
        public string Notes;
    }

    /// <summary>A map, as data: its boxes, spawns, markers, routes, navigation links and points of interest.
    /// A <see cref="CollisionWorld"/> is built from its boxes.</summary>
    public sealed class MapLayout
    {
        public string Name = "Untitled";

        public Vector3 BoundsMin;
        public Vector3 BoundsMax;

        public readonly List<Box> Boxes = new();
        public readonly List<SpawnPoint> Spawns = new();
        public readonly List<Marker> Markers = new();
        public readonly List<RouteDef> Routes = new();
        public readonly List<NavLinkDef> NavLinks = new();
        public readonly List<PointOfInterest> Pois = new();

        /// <summary>
        /// Builds the box through Box.Solid, appends it to Boxes, then returns it to the caller.
        /// </summary>
        public Box AddSolid(string name, Vector3 center, Vector3 size, float yawDeg = 0, int color = 0,
            bool noMantle = false, bool hidden = false)
        { var b = Box.Solid(name, center, size, yawDeg, color, noMantle, hidden); Boxes.Add(b); return b; }

        public Box AddDecor(string name, Vector3 center, Vector3 size, float yawDeg = 0, float pitchDeg = 0,
            float rollDeg = 0, int color = 0)
        { var b = Box.Decor(name, center, size, yawDeg, pitchDeg, rollDeg, color); Boxes.Add(b); return b; }

        public Box AddLadder(string name, Vector3 center, Vector3 size, float yawDeg = 0)
        { var b = Box.Ladder(name, center, size, yawDeg); Boxes.Add(b); return b; }

        /// <summary>
        /// The arguments run x, z, yaw and then an optional y that defaults to 0, unlike the x, y,
        /// z order of the stored position.
        /// </summary>
        public void AddSpawn(float x, float z, float yawDeg, float y = 0) => Spawns.Add(new SpawnPoint(new Vector3(x, y, z), yawDeg));

        public void AddMarker(string name, float x, float y, float z, float yawDeg = 0, string text = null)
            => Markers.Add(new Marker { Name = name, Position = new Vector3(x, y, z), YawDeg = yawDeg, Text = text });

        public void AddRoute(string name, RouteWaypoint[] waypoints, float maxSeconds, bool twoWay = false, string notes = null)
            => Routes.Add(new RouteDef { Name = name, Waypoints = waypoints, MaxSeconds = maxSeconds, TwoWay = twoWay, Notes = notes });

        /// <summary>
        /// A null via list is stored as an empty array, so every link added here has a non-null
        /// Via. The width defaults to 0.9 when not given.
        /// </summary>
        public void AddNavLink(string name, NavLinkKind kind, Vector3 start, Vector3 end,
            Vector3[] via = null, float width = 0.9f, string notes = null)
            => NavLinks.Add(new NavLinkDef { Name = name, Kind = kind, Start = start, End = end,
                Via = via ?? System.Array.Empty<Vector3>(), Width = width, Notes = notes });

        /// <summary>
        /// A linear search that matches names with case-sensitive ordinal equality and returns the
        /// first match, so a later marker with the same name is never found.
        /// </summary>
        public bool TryGetMarker(string name, out Marker marker)
        {
            foreach (var m in Markers)
                if (string.Equals(m.Name, name, StringComparison.Ordinal)) { marker = m; return true; }
            marker = default; return false;
        }

        /// <summary>
        /// Points the spawn at the world origin in XZ. For example, a spawn at x 10, z 0 gives
        /// Atan2(-10, -0), which is -90 degrees. A spawn at x 0, z -10 gets 0, so a yaw of 0 faces
        /// +Z.
        /// </summary>
        public void AddSpawnFacingCenter(float x, float z, float y = 0)
        {
            // Bearing toward the map center.
            float yaw = MathF.Atan2(-x, -z) * (180f / MathF.PI);
            Spawns.Add(new SpawnPoint(new Vector3(x, y, z), yaw));
        }

        public void AddPoi(PoiKind kind, float x, float y, float z)
            => Pois.Add(new PointOfInterest { Kind = kind, Position = new Vector3(x, y, z) });
    }
}
