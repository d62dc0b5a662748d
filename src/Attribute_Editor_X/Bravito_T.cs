/*
 * Defines a closed set of named conveyor model values. Each static property holds one instance
 * built once with its name, only this class or a subclass can construct more, and each instance
 * yields that name through ToString or an implicit string conversion.
 */
namespace Acad_Tool
{
    class Bravito_T
    {

        public static Bravito_T ConveyorModelStraight { get; } = new Bravito_T("ConveyorModelStraight");
        public static Bravito_T ConveyorModelCurve { get; } = new Bravito_T("ConveyorModelCurve");
        public static Bravito_T ConveyorModelNoseOver { get; } = new Bravito_T("ConveyorModelNoseOver");
        public static Bravito_T ConveyorModelMerge { get; } = new Bravito_T("ConveyorModelMerge");
        public static Bravito_T ConveyorModelVerticalSortMerge { get; } = new Bravito_T("ConveyorModelVerticalSortMerge");
        public static Bravito_T ConveyorModelDivert { get; } = new Bravito_T("ConveyorModelDivert");

        protected readonly string Name;
        protected Bravito_T(string name)
        {
            Name = name;
        }
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Passing null throws NullReferenceException instead of returning null.
        /// </summary>
        public static implicit operator string(Bravito_T @enum)
        {
            return @enum.Name;
        }
    }
}
