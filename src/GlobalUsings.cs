global using Blockscape;
global using SPGame;
global using Plane = SPGame.Plane;
