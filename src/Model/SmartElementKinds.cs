namespace Bririto.Addin.Model
{
    // The names are ribbon and sidebar tags.
    public enum SmartElementType
    {
        HarveyBall,
        TrafficLight,
        Evaluation,
        PercentBar,
        Thermometer,
        Timeline
    }

    // The numbers below are the panel's list positions and the renderer's colour indexes.
    public enum SmartElementOrientation
    {
        Vertical,
        Horizontal
    }

    public enum TrafficLightState
    {
        Red,
        Yellow,
        Green
    }

    public enum EvaluationShape
    {
        Star,
        Triangle,
        Circle,
        Square,
        Hexagon
    }

    public enum PercentBarShape
    {
        Rounded,
        Rectangle
    }
}
