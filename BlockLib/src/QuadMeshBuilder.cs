using System;
using PixelEngine;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace BlockLib {
  /// <summary>
  /// Quads are stored in call order across the vertex buffers. Quad n lives in buffer
  /// n*4/MaxVerticesPerBuffer at vertex offset n*4 % MaxVerticesPerBuffer. With
  /// MaxVerticesPerBuffer of 1024, quad 300 goes to buffer 1, vertex 176, index 264.
  /// </summary>
  public class QuadMeshBuilder<T> : QuadMeshBase<T> {
    int currentBufferIndex;
    /// <summary>
    /// The image assigned to the quad mesh builder.  To start rendering quads, the
    /// image must be set before BeginRenderMesh() is called.  If the image is changed,
    /// then all vertex buffers will be made dirty.  It is more efficient to set the
    /// image the first time and leave it alone after that.
    /// </summary>
    public PixImage Image { get; private set; }
    /// <summary>
    /// Constructs a quad mesh builder with opaque quads.
    /// </summary>
    public QuadMeshBuilder() : this(false) {
    }
    bool hasTransparency = false;
    /// <summary>
    /// Constructs a quad mesh builder.
    /// </summary>
    /// <param name="hasTransparency">If set to <c>true</c> the quads being rendered
    /// may have transparency in their colors.</param>
    public QuadMeshBuilder(bool hasTransparency) {
      this.hasTransparency = hasTransparency;
      VertexBuffers = new List<IPixVertexBuffer<T>>();

      currentBufferIndex = 0;
      // There is always at least one buffer, so the first AddQuad finds buffer 0 without growing
      // the list.
      VertexBuffers.Add(CreateVertexBuffer(Image, hasTransparency));
    }

    /// <summary>
    /// Sets the image uses by the quad mesh builder.
    /// </summary>
    /// <param name="image">Image.</param>
    public void SetImage(PixImage image) {
      Image = image;
      // Only buffers that already exist are updated here. Buffers created later by AddQuad take
      // Image when they are constructed.
      foreach (var buffer in VertexBuffers)
        buffer.SetImage(image, hasTransparency);
    }

    /// <summary>
    /// Resets the quad mesh.  This frees the existing meshes so that they can be
    /// created later.
    /// </summary>
    public virtual void Reset() {
      currentBufferIndex = 0;
      // The old buffers are freed before the list is replaced, so nothing still refers to them.
      FreeMesh();
      VertexBuffers = new List<IPixVertexBuffer<T>>();
      // As in the constructor, one buffer is kept so that buffer index 0 stays valid.
      VertexBuffers.Add(CreateVertexBuffer(Image, hasTransparency));
    }

    /// <summary>
    /// Set the world matrix before BeginRenderMesh is called.  This value will be
    /// used to transform the vertices if the shader supports it.
    /// </summary>
    /// <param name="worldMatrix">World matrix.</param>
    public void SetWorldMatrix(Matrix worldMatrix) {
    }
    /// <summary>
    /// This shouldn't be called more than once before EndRenderMesh.  The image
    /// should not be changed after BeginRenderMesh until EndRenderMesh.
    /// </summary>
    public void BeginRenderMesh() {
      // This only rewinds the write position. The buffers and their grown capacity are kept, and
      // the next AddQuad calls overwrite them from quad 0.
      NumQuads = 0;
      currentBufferIndex = 0;
    }
    /// <summary>
    /// This doesn't appear to be used.
    /// </summary>
    public void EndRenderMesh() {
    }
    /// <summary>
    /// Adds a new quad to be rendered with the current context.  The quad will be added
    /// to the end of the buffers.  This call may be relatively slow compared to others
    /// because the vertex buffers may need more elements.  The punalty can be reduced by
    /// allocating a large number of quads via AllocateQuads.  This will be faster than
    /// AddQuad, but also will consume more memory.
    /// </summary>
    /// <param name="bottomLeft">Bottom left.</param>
    /// <param name="topLeft">Top left.</param>
    /// <param name="topRight">Top right.</param>
    /// <param name="bottomRight">Bottom right.</param>
    public void AddQuad(T bottomLeft, T topLeft, T topRight, T bottomRight) {
      // Get the current buffer index
      currentBufferIndex = NumQuads*4 / MaxVerticesPerBuffer;
      // Grow list if we've exceeded current buffers
      if (currentBufferIndex == VertexBuffers.Count) {
        var buffer = CreateVertexBuffer(Image, hasTransparency);
        // Records the first global quad index held by this buffer.
        buffer.QuadOffset = NumQuads;
        VertexBuffers.Add(buffer);
      }

      var vertexBuffer = VertexBuffers[currentBufferIndex];

      // Capacity counted in quads, four vertices each.
      var currentQuadCapacity = vertexBuffer.NumVertices/4;
      // This is the number of quads that are currently in the buffer.  This is how
      // many vertices there are.
      var numQuadsInBuffer = (NumQuads+1)*4 % MaxVerticesPerBuffer / 4;
      // If we are adding vertices past the current capacity...
      if (numQuadsInBuffer > currentQuadCapacity) {
        // Resize the capacity of this buffer, double in size until maximum
        //  allowed number of vertices is allocated
        var newQuadCapacity = Math.Min(currentQuadCapacity*4*2, MaxVerticesPerBuffer)/4;
        // Capacity doubles, capped at MaxVerticesPerBuffer. With that cap at 1024, a 64-quad
        // buffer becomes 128 quads, which is 512 vertices and 768 indices.
        vertexBuffer.SetSize(newQuadCapacity*4, newQuadCapacity*6);
      }

      // This is a little confusing, it's easier to think of it separately for vertices versus indices.
      // Vertices: this is the face-specific vertex index in the buffer.  It ranges from 0 to MaxVerticesPerBuffer.
      var vIndex = (NumQuads*4 % MaxVerticesPerBuffer);
      // Indices: the total number of quads gives us the total index start of this quad, and we
      //  subtract off quads that were in other buffers for a per-buffer starting index.
      var iIndex = vIndex/4 * 6;
      // Incremented only after the offsets are computed from the old count, so this quad uses slot
      // NumQuads-1.
      NumQuads++;
      
      // Indices are buffer-local ushort values, so MaxVerticesPerBuffer must not exceed 65536. The
      // two triangles are (bl, tl, tr) and (bl, tr, br).
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 1));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 2));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 2));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 3));
      // The vertex order must match the index pattern above: bottom-left, top-left, top-right,
      // bottom-right.
      vertexBuffer.SetVertex(vIndex++, bottomLeft);
      vertexBuffer.SetVertex(vIndex++, topLeft);
      vertexBuffer.SetVertex(vIndex++, topRight);
      vertexBuffer.SetVertex(vIndex++, bottomRight);
      vertexBuffer.VerticesDirty = true;
      vertexBuffer.IndicesDirty = true;

    }
   /// <summary>
   /// Makes a quad disappear.  Doesn't change the rendering order.
   /// </summary>
   /// <param name="quadIndex">Quad index.</param>
    public void DegenerateQuad(int quadIndex) {
      // Uses the same quad-to-buffer mapping as AddQuad. The quad must already have been added, or
      // the buffer index may be past the list.
      var vertexBuffer = VertexBuffers[quadIndex*4/MaxVerticesPerBuffer];
      var vIndex = (quadIndex*4 % MaxVerticesPerBuffer);
      var index = vIndex/4 * 6;
      // All six indices point at vertex 0, so both triangles have zero area and draw nothing. The
      // vertices and slot stay in place, so the order of the other quads is unchanged.
      vertexBuffer.SetIndex(index+0, 0);
      vertexBuffer.SetIndex(index+1, 0);
      vertexBuffer.SetIndex(index+2, 0);
      vertexBuffer.SetIndex(index+3, 0);
      vertexBuffer.SetIndex(index+4, 0);
      vertexBuffer.SetIndex(index+5, 0);
      vertexBuffer.IndicesDirty = true;
    }
  }
  /// <summary>
  /// Quad mesh builder whose vertices carry a position and a color.
  /// </summary>
  public class VertexColorQuadMeshBuilder : QuadMeshBuilder<VertexPositionColor>, IVertexColorQuadMeshBuilder {
    /// <summary>
    /// Constructs a quad mesh builder with opaque quads.
    /// </summary>
    public VertexColorQuadMeshBuilder() : this(false) {
    }

    /// <summary>
    /// Constructs a quad mesh builder.
    /// </summary>
    /// <param name="hasTransparency">If set to <c>true</c> the quads being rendered
    /// may have transparency in their colors.</param>
    public VertexColorQuadMeshBuilder(bool hasTransparency) : base(hasTransparency) {
    }

    /// <summary>
    /// Each new buffer gets the image and transparency setting passed in by the base class.
    /// </summary>
    protected override IPixVertexBuffer<VertexPositionColor> CreateVertexBuffer(PixImage image, bool hasTransparency) {
      var buffer = new VertexColoredVertexBuffer();
      buffer.SetImage(image, hasTransparency);
      return buffer;
    }

    /// <summary>
    /// Adds a quad to the mesh.
    /// </summary>
    /// <param name="bottomLeft">Bottom left.</param>
    /// <param name="topLeft">Top left.</param>
    /// <param name="topRight">Top right.</param>
    /// <param name="bottomRight">Bottom right.</param>
    public void AddQuad(Vector3 bottomLeft, PixColor blColor, Vector3 topLeft, PixColor tlColor, Vector3 topRight, PixColor trColor, Vector3 bottomRight, PixColor brColor) {
      // One vertex per corner. These are passed to the base AddQuad in the corner order it
      // expects.
      var blPos = new VertexPositionColor { Position = bottomLeft, Color = blColor};
      var tlPos = new VertexPositionColor { Position = topLeft, Color = tlColor};
      var trPos = new VertexPositionColor { Position = topRight, Color = trColor};
      var brPos = new VertexPositionColor { Position = bottomRight, Color = brColor};
      base.AddQuad(blPos, tlPos, trPos, brPos);

    }
  }
}
