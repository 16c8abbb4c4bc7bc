// Plays the login program: listens for the terminal's results and prints each idNum|name.
using System;
using System.Threading;
using FaceLoginFunc;

var checkFace = new CheckFace(args[0], int.Parse(args[1]));
checkFace.ReceiveMsg += msg => Console.WriteLine(msg);
Thread.Sleep(Timeout.Infinite);
