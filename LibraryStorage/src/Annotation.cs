/*
 * Holds one annotation's kind (Text, Stamp or Marker), its points, font, pen colour, text, stamp
 * index and marker width as plain settable properties. No setter checks its value, and nothing
 * here links the other fields to the chosen kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Utility;

namespace LibraryStorage
{
    public class Annotation
    {
        private Annotation.AnnotationType _type;
        private List<FloatingPoint> _points;
        private Font _font;
        private int _id = -1;
        private Color _color = Color.Black;
        private String _text;
        /// <summary>
        /// Stays -1 unless StampIndex is set.
        /// </summary>
        private int _stampIndex = -1;
        private int _markerWidth = 1;

        public Annotation(int id)
        {
            _id = id;
        }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public Color PenColor
        {
            get { return _color; }
            set { _color = value; }
        }

        public AnnotationType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Returns the stored list itself, so a caller's changes to it change this annotation. It
        /// is null until set.
        /// </summary>
        public List<FloatingPoint> Points
        {
            get { return _points; }
            set { _points = value; }
        }

        public Font AnnotationFont
        {
            get { return _font; }
            set { _font = value; }
        }

        public int StampIndex
        {
            get { return _stampIndex; }
            set { _stampIndex = value; }
        }

        public int MarkerWidth
        {
            get { return _markerWidth; }
            set { _markerWidth = value; }
        }

        public String Text
        {
            get { return _text; }
            set { _text = value; }
        }

        /// <summary>
        /// Returns a new Annotation with the same id only. All other fields take their defaults:
        /// black pen, stamp index -1, marker width 1, and null points, font and text.
        /// </summary>
        public Annotation Clone()
        {
            return new Annotation(_id);
        }

        public enum AnnotationType
        {
            Text, Stamp, Marker
        }
    }
}
