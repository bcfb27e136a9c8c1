/*
 * Implements the output backend by passing each press, release and gamepad reset straight to
 * InputSender and GamepadOutput, keeping no state of its own.
 */
namespace InputStitch
{
    internal sealed class DirectOutputBackend : IOutputBackend
    {
        public void SendDown(InputSpec input)
        {
            InputSender.SendDown(input);
        }

        public void SendUp(InputSpec input)
        {
            InputSender.SendUp(input);
        }

        public void NeutralizeGamepad()
        {
            GamepadOutput.NeutralizeAll();
        }
    }
}
