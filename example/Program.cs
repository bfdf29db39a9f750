/*
 * The example's script: a short VR session with WristUiF on the stand-in host, printing
 * WristMod.Status() after each step.
 */
using System;
using WristUiF;
using WristUiF.Example;

var session = new Session();
void Step(string what)
{
    Console.WriteLine($"{what}: {WristMod.Status()}");
}

session.Tick(2);
Step("loaded");
session.Open();
Step("Y held, watch face up");
session.AimAt(session.WristWindow.Find("Body/CatRegistry/Viewport/CatRegCont/WristUiF_Placement"));
session.Click();
Step("clicked the Placement category");
session.AimAt(session.WristWindow.Find("Body/PrefRegistry/Viewport/PrefRegCont/PinnedVerticalOffsetCm/InputField"));
session.Click();
session.Type("1", "5", "Enter");
Step("typed 15 into the vertical offset");
session.Press(session.Scene.Left, "secondaryButton", false);
session.Tick(2);
Step("Y let go");
