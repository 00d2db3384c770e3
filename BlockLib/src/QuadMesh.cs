/*
 * Builds a fixed-size quad mesh whose vertex buffers are all sized up front and then filled one
 * quad at a time, in order. The constructor splits the quad count across buffers of at most
 * MaxVerticesPerBuffer/4 quads each. AddQuad derives the target buffer and offsets from a running
 * quad counter. Subclasses choose the vertex type and buffer class by overriding
 * CreateVertexBuffer.
 */
using System;
using System.Collections.Generic;
using PixelEngine;

namespace BlockLib {
  /// <summary>
  /// Quad model with a fixed number of quads.  The quads are spread over as many
  /// vertex buffers as needed, each holding at most MaxVerticesPerBuffer vertices.
  /// </summary>
  public class QuadModel<T> : QuadMeshBase<T> {
    public PixImage Image { get; private set; }

    bool hasTransparency = false;
    int currentQuad = 0;
    public QuadModel(int numQuads, PixImage image, bool hasTransparency) {
      NumQuads = numQuads;
      Image = image;
      this.hasTransparency = hasTransparency;
      int remQuads = numQuads;
      VertexBuffers = new List<IPixVertexBuffer<T>>();
      while (remQuads > 0) {
        var buffer = CreateVertexBuffer(image, hasTransparency);
        // Each buffer takes as many quads as remain, up to its cap. For example, with 300 quads
        // and a cap of 256 quads, the first buffer gets 256 and the second gets 44. Each quad
        // needs four vertices and six indices.
        var count = Math.Min(remQuads, MaxVerticesPerBuffer/4);
        buffer.SetSize(count*4, count*6);
        remQuads -= count;
        VertexBuffers.Add(buffer);
      }
    }

    public void AddQuad(T bottomLeft, T topLeft, T topRight, T bottomRight) {
      // Quads map to buffers in order, so the counter alone locates the slot. Only numQuads calls
      // fit the buffers sized by the constructor.
      int bufferIndex = currentQuad*4 / MaxVerticesPerBuffer;
      var vertexBuffer = VertexBuffers[bufferIndex];
      var vIndex = (currentQuad*4) % MaxVerticesPerBuffer;
      // Six indices per quad. For example, a vIndex of 8 is quad 2 of this buffer, so its indices
      // start at 12.
      var iIndex = vIndex/4 * 6;
      currentQuad++;
      
      // Two triangles, (0,1,2) and (0,2,3), share the bottom-left and top-right corners. The
      // indices are local to this buffer.
      vertexBuffer.SetIndex(iIndex++, (ushort)vIndex);
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 1));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 2));
      vertexBuffer.SetIndex(iIndex++, (ushort)vIndex);
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 2));
      vertexBuffer.SetIndex(iIndex++, (ushort)(vIndex + 3));
      vertexBuffer.SetVertex(vIndex++, bottomLeft);
      vertexBuffer.SetVertex(vIndex++, topLeft);
      vertexBuffer.SetVertex(vIndex++, topRight);
      vertexBuffer.SetVertex(vIndex++, bottomRight);
      vertexBuffer.VerticesDirty = true;
      vertexBuffer.IndicesDirty = true;
    }
  }

  /// <summary>
  /// Quad model whose vertices carry a position and a color.
  /// </summary>
  public class VertexColoredQuadModel : QuadModel<VertexPositionColor>, IVertexColorQuadMeshBuilder {
    public VertexColoredQuadModel(int numQuads, PixImage image, bool hasTransparency) : base(numQuads, image, hasTransparency) {
    }
    public void BeginRenderMesh() {
    }
    public void EndRenderMesh() {
    }
    protected override IPixVertexBuffer<VertexPositionColor> CreateVertexBuffer(PixImage image, bool hasTransparency) {
      var buffer = new VertexColoredVertexBuffer();
      buffer.SetImage(image, hasTransparency);
      return buffer;
    }

  }

  /// <summary>
  /// Quad model whose vertices carry a position, a normal and texture coordinates.
  /// </summary>
  public class TexturedQuadModel : QuadModel<VertexPositionNormalTexture> {
    public TexturedQuadModel(int numQuads, PixImage image, bool hasTransparency) : base(numQuads, image, hasTransparency) {
    }
    protected override IPixVertexBuffer<VertexPositionNormalTexture> CreateVertexBuffer(PixImage image, bool hasTransparency) {
      var buffer = new TexturedVertexBuffer();
      buffer.SetImage(image, hasTransparency);
      return buffer;
    }
  }
}
