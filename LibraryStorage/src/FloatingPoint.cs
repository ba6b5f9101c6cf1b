/*
 * Holds a mutable pair of float coordinates; the parameterless constructor leaves X and Y at 0,
 * the other sets both from its arguments.
 */
namespace LibraryStorage
{
    public class FloatingPoint
    {
        public FloatingPoint()
        {

        }

        public FloatingPoint(float x, float y)
        {
            _x = x;
            _y = y;
        }

        private float _x;

        public float X
        {
            get { return _x; }
            set { _x = value; }
        }

        private float _y;

        public float Y
        {
            get { return _y; }
            set { _y = value; }
        }
    }
}
