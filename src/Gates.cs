namespace WindowRecess
{
    // Whether the windows may play now, and the menu's word for it.
    static class Gates
    {
        // SHQueryUserNotificationState's answers.
        const int QUNS_BUSY = 2, QUNS_RUNNING_D3D_FULL_SCREEN = 3, QUNS_PRESENTATION_MODE = 4;

        public static Gate Read(bool enabled, bool batteryOk, bool displayOff, bool locked)
        {
            if (!enabled) return Gate.Disabled;
            if (locked) return Gate.Locked;
            if (displayOff) return Gate.DisplayOff;
            int state;
            if (Native.SHQueryUserNotificationState(out state) == 0)
            {
                if (state == QUNS_BUSY || state == QUNS_RUNNING_D3D_FULL_SCREEN) return Gate.Busy;
                if (state == QUNS_PRESENTATION_MODE) return Gate.Watching;
            }
            // Mono has no SystemInformation.PowerStatus, hence the Win32 call.
            Native.SYSTEM_POWER_STATUS power;
            if (!batteryOk && Native.GetSystemPowerStatus(out power) && power.ACLineStatus == 0) return Gate.Battery;
            return Gate.Open;
        }

        // A play the user asked for does not mind a full-screen program or a presentation.
        public static Gate Lenient(Gate gate)
        {
            return gate == Gate.Busy || gate == Gate.Watching ? Gate.Open : gate;
        }

        public static string Say(Gate gate, double idleSeconds)
        {
            switch (gate)
            {
                case Gate.Open:
                    return (idleSeconds >= 60 ? System.Math.Round(idleSeconds / 60) + "분" : System.Math.Round(idleSeconds) + "초")
                        + " 동안 자리를 비우면 놀아요";
                case Gate.Disabled: return "쉬는 날이라 놀지 않아요";
                case Gate.Locked: return "화면이 잠겨 있어서 쉬어요";
                case Gate.Busy: return "전체 화면 프로그램이 있어서 쉬어요";
                case Gate.Watching: return "발표 중이라 쉬어요";
                case Gate.Battery: return "배터리로 쓰는 중이라 쉬어요";
                default: return "화면이 꺼져 있어서 쉬어요";
            }
        }
    }
}
