/*
 * Converts a Unity collider into a recording Shape that describes it as an axis-aligned box or a
 * sphere, each given by a center and a size vector in the collider's local coordinates. Box,
 * sphere, capsule and mesh colliders fill in the shape and return true; any other collider type is
 * logged and yields false.
 */
using System;
using Tobii.Ocumen.IO;
using Tobii.XR.Common;
using Timestamp = System.UInt64;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Tobii.Ocumen.Recording
{
    public static class GeometryHelper
    {
        public static bool TryGetGeometryFrom(Collider collider, out Shape geometry)
        {
            // The out value is assigned before the switch, so an unsupported collider still leaves
            // a default Shape behind.
            geometry = new Shape();

            switch (collider)
            {
                case BoxCollider box:
                    geometry.shape_type = ShapeType.AABB;
                    geometry.points0 = Point3f32.From(box.center);
                    geometry.points1 = Point3f32.From(box.size);
                    return true;
                case SphereCollider sphere:
                    geometry.shape_type = ShapeType.Sphere;
                    geometry.points0 = Point3f32.From(sphere.center);
                    // points1 holds the diameter on every axis, so a radius of 0.5 gives (1, 1,
                    // 1).
                    geometry.points1 = Point3f32.From(2 * sphere.radius * Vector3.one);
                    return true;
                case CapsuleCollider capsule:
                    var center = capsule.center;
                    var height = capsule.height;
                    var direction = capsule.direction;
                    var radius = capsule.radius;
          
                    // A capsule is recorded as the box that bounds it: two radii across, and the
                    // full height along the axis chosen by direction, so radius 0.5, height 3 and
                    // direction 1 give size (1, 3, 1).
                    Vector3 size = new Vector3(radius, radius, radius) * 2;
                    switch (direction)
                    {
                        case 0:
                            size.x = height;
                            break;
                        case 1:
                            size.y = height;
                            break;
                        case 2:
                            size.z = height;
                            break;
                        default:
                            throw new Exception("This should never happen! If it does check Unity documentation for capsule colliders direction.");
                    }
                    geometry.shape_type = ShapeType.AABB;
                    geometry.points0 = Point3f32.From(center);
                    geometry.points1 = Point3f32.From(size);
                    return true;
                case MeshCollider mesh:
                    geometry.shape_type = ShapeType.AABB;
                    // Takes center and size from the shared mesh's bounds, which are in the mesh's
                    // own space; the collider's transform is not applied here.
                    geometry.points0 = Point3f32.From(mesh.sharedMesh.bounds.center);
                    geometry.points1 = Point3f32.From(mesh.sharedMesh.bounds.size);
                    return true;
                default:
                    Debug.Log("No support for type " + collider.GetType().Name + " used by " + collider.gameObject.name + ".");
                    break;
            }

            return false;
        }
    }
}
