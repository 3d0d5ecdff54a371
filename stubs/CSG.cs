// Stand-in for the CSG (constructive solid geometry) library that VesselMeshConstructor calls:
// only its called members. union is not a boolean union: it keeps the polygons of both objects
// without clipping where they overlap.
using System.Collections.Generic;
using UnityEngine;

namespace CSG {
	public interface IVertex {}

	public class Vertex : IVertex {
		public Vector3 position;
		public Vector3 normal;

		public Vertex(Vector3 position, Vector3 normal) {
			this.position = position;
			this.normal = normal;
		}
	}

	public class Polygon {
		public IVertex[] vertices;

		public Polygon(IVertex[] vertices) {
			this.vertices = vertices;
		}
	}

	public class CSGObject {
		public List<Polygon> polygons = new List<Polygon>();

		public static CSGObject fromPolygons(List<Polygon> polygons) {
			return new CSGObject { polygons = new List<Polygon>(polygons) };
		}

		public CSGObject union(CSGObject other) {
			var result = fromPolygons(polygons);
			result.polygons.AddRange(other.polygons);
			return result;
		}
	}
}
