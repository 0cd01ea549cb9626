/*
 * Connects two door colliders and their areas. It can show a straight pooled sprite from the first
 * path point to the last one as a line on the map, and PathAlpha controls that sprite's
 * transparency.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Peltetix.SRRW.Graphics {
    public class MapDoorPath : MonoBehaviour
    {
    	public MapComposition map;
        public List<Transform> points;
        public MapDoorCollider startCollider;
        public MapDoorCollider endCollider;
        public MapArea startArea;
        public MapArea endArea;
    	
    	private GenericPooledObject path;
    	
        public float PathAlpha
    	{
    		get => this.path != null ? this.path.CachedSpriteRenderer.color.a : 0.0f;
    		set
    		{
    			if (this.path != null)
    			{
    				var color = this.path.CachedSpriteRenderer.color;
    				color.a = value;
    				this.path.CachedSpriteRenderer.color = color;
    			}
    		}
    	}
        
        public void TogglePath(bool toggle, ObjectPool pathPool, float scale)
    	{
    		if (toggle)
    		{
    			if (this.path == null)
    			{
    				// Obtained only once; while a sprite is held, a second toggle on does not move
    				// or resize it.
    				this.path = pathPool.Obtain<GenericPooledObject>();
    				
    				// Only the first and last points are used; intermediate points do not bend the
    				// line.
    				var startPt = this.points[0].position;
    				var endPt = this.points[this.points.Count - 1].position;
    				
    				this.path.CachedTransform.position = (startPt + endPt) * 0.5f * scale;
    				this.path.CachedTransform.eulerAngles = new Vector3(0, 0, Vector2.SignedAngle(Vector2.right, endPt - startPt));
    				// Example: start (0,0,0), end (10,0,0) and scale 1 give position (5,0,0),
    				// angle 0 and size (1.2, 0.04), since 10 × 0.04 × 3 = 1.2.
    				this.path.CachedSpriteRenderer.size = new Vector2((endPt - startPt).magnitude * 0.04f * 3.0f * scale, 0.04f);
    			}
    		}
    		else if (this.path != null)
    		{
    			pathPool.Release(this.path);
    			this.path = null;
    		}
    	}
    }
}
