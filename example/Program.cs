/*
 * Builds a marker set, a rigid body and a skeleton that holds that rigid body, puts all three in
 * one list typed as DataDescriptor, and prints one line per entry chosen by its runtime type. The
 * count fields are copied by hand from the array lengths, so they must be reset whenever an array
 * is replaced.
 */
using System;
using System.Collections.Generic;
using NatNetML;

namespace Example
{
    /// <summary>
    /// Describes a small tracked scene with the library's description classes and prints it.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            MarkerSet markerSet = new MarkerSet();
            markerSet.Name = "Wand";
            markerSet.MarkerNames = new String[] { "Wand_1", "Wand_2", "Wand_3" };
            // nMarkers is stored beside the array rather than read from it; here it becomes 3.
            markerSet.nMarkers = markerSet.MarkerNames.Length;

            RigidBody rigidBody = new RigidBody();
            rigidBody.Name = "Wand";
            rigidBody.ID = 1;
            rigidBody.MarkerPositions = new Marker[]
            {
                new Marker { x = 0.0f, y = 0.0f, z = 0.0f },
                new Marker { x = 0.0f, y = 0.25f, z = 0.0f },
                new Marker { x = 0.0f, y = 0.5f, z = 0.05f }
            };
            rigidBody.nMarkers = rigidBody.MarkerPositions.Length;

            Skeleton skeleton = new Skeleton();
            skeleton.Name = "Performer";
            skeleton.ID = 2;
            // The skeleton holds the same RigidBody object, not a copy, so later changes to
            // rigidBody show through skeleton.RigidBodies[0].
            skeleton.RigidBodies = new RigidBody[] { rigidBody };
            skeleton.nRigidBodies = skeleton.RigidBodies.Length;

            List<DataDescriptor> scene = new List<DataDescriptor> { markerSet, rigidBody, skeleton };
            foreach (DataDescriptor description in scene)
            {
                // GetType().Name gives the runtime class name, such as "RigidBody", even though
                // the loop variable is typed DataDescriptor.
                String kind = description.GetType().Name;
                // The patterns are tried in order, and an entry that matches none of them prints
                // nothing.
                if (description is MarkerSet set)
                {
                    Console.WriteLine("{0} {1}: {2} markers ({3})", kind, set.Name, set.nMarkers, String.Join(", ", set.MarkerNames));
                }
                else if (description is RigidBody body)
                {
                    // Each marker becomes "(x, y, z)"; with '.' as the culture's decimal sign, the
                    // second marker prints as "(0, 0.25, 0)".
                    List<String> positions = new List<String>();
                    foreach (Marker marker in body.MarkerPositions)
                        positions.Add(String.Format("({0}, {1}, {2})", marker.x, marker.y, marker.z));
                    Console.WriteLine("{0} {1} (ID {2}): {3} markers at {4}", kind, body.Name, body.ID, body.nMarkers, String.Join(" ", positions));
                }
                else if (description is Skeleton skel)
                {
                    // Only the count is printed here, because the nested rigid body already has
                    // its own line.
                    Console.WriteLine("{0} {1} (ID {2}): {3} rigid bodies", kind, skel.Name, skel.ID, skel.nRigidBodies);
                }
            }
        }
    }
}
