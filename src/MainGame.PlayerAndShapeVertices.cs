/*
 * Moves the player each frame and builds the geometry and lookups that rendering and lighting use.
 * UpdatePlayer turns keys, gravity, drag and jump rules into a motion vector, which
 * MoveWithCollision applies with ray casts, a one-unit step-up and sliding along hit surfaces;
 * IsGrounded supplies the ground test for both. All of these share cameraPosition (the eye),
 * eyeOffset (eye to feet), originPoint (the carried velocity) and health. The Emit helpers append
 * vertices to a caller's array through a shared ref index, and EmitFaceVerticesForMask picks one
 * of them from a pattern of filled corners. The rest map chunk coordinates to grid cells and
 * cached columns, and march light rays through blocks, attenuating a colour per block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Game {
    /// <summary>
    /// Moves the feet point by motion, stopping at the first surface the ray meets within the
    /// motion's length. Against a wall it first tries the same ray one unit higher and steps up if
    /// that path is clearer. Otherwise it puts the player at the contact point and recurses with
    /// the leftover motion projected onto the hit plane, so the player slides. A zero-length motion
    /// does nothing, which is also what ends the recursion.
    /// </summary>
    private void MoveWithCollision(DoubleVector3 motion) {
        if (motion.Length() > 0) {
            // Rays start at the feet, eyeOffset below the camera, and cameraPosition is always
            // written back with the offset added again.
            DoubleVector3 start = this.cameraPosition + (DoubleVector3.Down * this.eyeOffset);
            DoubleVector3 direction = motion;
            direction.Normalize();
            // Read from motion and not direction, because direction has just been normalized to
            // length 1.
            double remaining = motion.Length();
            // hitCell starts at -1 on each axis and hitNormal at (1,0,0). TryCastRay receives them
            // by ref, and they are only read after it has reported a hit closer than remaining.
            GridCell2 hitCell = new GridCell2();
            hitCell.X = -1;
            hitCell.Y = -1;
            hitCell.Z = -1;
            IntVector3 hitNormal = new IntVector3(1, 0, 0);
            float hitDistance = 0f;
            bool blocked = false;
            // A hit counts only if it is nearer than this frame's travel. With remaining 0.5, a
            // wall found at 0.8 is ignored and the full move goes ahead.
            if (this.TryCastRay(start, direction, ref hitCell, ref hitNormal, ref hitDistance) && (hitDistance < remaining)) {
                blocked = true;
                // Impact slowdown: speeds above 30 units per second cut health by (speed - 30) / 30,
                // floored at 0. Speed 45 takes 0.5 off; speed 90 takes 2 off, so health drops to 0 if
                // it was below 2.
                double speed = this.originPoint.Length();
                if (speed > 30) {
                    this.health -= ((speed - 30.0) / 30.0);
                    if (this.health < 0.0) {
                        this.health = 0.0;
                    }
                }
            }
            // Only side faces (normal with zero Y) trigger the step-up. Floor and ceiling hits go
            // straight to the slide.
            if (blocked && (hitNormal.Y == 0)) {
                // The raised ray runs parallel to the first one, one whole unit higher.
                DoubleVector3 stepStart = start + DoubleVector3.Up;
                GridCell2 stepCell = new GridCell2();
                stepCell.X = -1;
                stepCell.Y = -1;
                stepCell.Z = -1;
                IntVector3 stepNormal = new IntVector3(1, 0, 0);
                float stepDistance = 0f;
                // The step-up is taken when the higher ray hits nothing or hits something farther
                // away. If the raised ray is blocked sooner, the original blocked result stands and
                // the player slides instead.
                bool stepHit = this.TryCastRay(stepStart, direction, ref stepCell, ref stepNormal, ref stepDistance);
                if (!stepHit || (stepDistance > hitDistance)) {
                    // Taking the raised start means the final position, whether reached by the
                    // move or by the slide, ends one unit above where it began.
                    start = stepStart;
                    hitCell = stepCell;
                    hitNormal = stepNormal;
                    hitDistance = stepDistance;
                    blocked = false;
                    // Even after stepping up, the raised ray can still hit within remaining. In
                    // that case the move continues as a blocked slide from the raised contact
                    // point.
                    if (stepHit && (hitDistance < remaining)) {
                        blocked = true;
                    }
                }
            }
            // Slide path: stop at the surface, then spend what is left of the motion along the
            // plane of the hit face.
            if (blocked) {
                DoubleVector3 normal = new DoubleVector3(hitNormal.X, hitNormal.Y, hitNormal.Z);
                // Downward velocity is cleared on any blocked contact, walls included, while
                // upward velocity is kept. This is what stops gravity from building up while the
                // player rests on a floor.
                if (this.originPoint.Y < 0) {
                    this.originPoint.Y = 0;
                }
                DoubleVector3 contact = start + (direction * hitDistance);
                // The 0.001 push along the normal keeps the contact point on the open side of the
                // face. A top face at y=3 gives contact y=3.001, and the floor of that is 3, the
                // cell above. Without the push, rounding could give 2.9999, which floors to 2, the
                // solid block.
                contact = contact + (normal * 0.001);
                BlockPosition contactBlock = new BlockPosition();
                EntityRecord contactRecord;
                byte contactKind;
                // Math.Floor rather than a cast, so negative coordinates round down: -0.5 becomes
                // block -1, where a cast would give 0.
                contactBlock.X = ((Int32)(Math.Floor(contact.X)));
                contactBlock.Y = ((Int32)(Math.Floor(contact.Y)));
                contactBlock.Z = ((Int32)(Math.Floor(contact.Z)));
                contactKind = 0;
                this.ReadBlockState(contactBlock, out contactKind, out contactRecord);
                // cameraPosition must be updated before the recursive call, because that call
                // rebuilds its start point from cameraPosition.
                this.cameraPosition = contact + (DoubleVector3.Up * this.eyeOffset);
                remaining = remaining - hitDistance;
                double planeOffset;
                double denominator;
                double projected;
                double numerator;
                double slideDistance;
                DoubleVector3 slideTarget;
                DoubleVector3 slideMotion;
                // Projects the leftover endpoint onto the plane through contact. With normal
                // (1,0,0), direction (-0.6,0,-0.8) and remaining 2, the endpoint offset is
                // (-1.2,0,-1.6). Its dot with the normal is -1.2, so slideDistance is 1.2 and the
                // slide motion is (0,0,-1.6).
                planeOffset = -(normal.Dot(contact));
                // The full formula divides by normal·normal, taken here as 1. That holds for
                // unit-length normals such as (1,0,0).
                denominator = 1;
                projected = (contact + (direction * remaining)).Dot(normal);
                numerator = -(projected + planeOffset);
                slideDistance = numerator / denominator;
                slideTarget = contact + (direction * remaining) + (normal * slideDistance);
                slideMotion = slideTarget - contact;
                // The slide motion is never longer than remaining. Motion aimed straight into the
                // face projects to length zero, and the next call returns at once.
                this.MoveWithCollision(slideMotion);
                return;
            }
            // Clear path: the feet travel the whole remaining distance from start, which may be
            // the raised start from the step-up.
            DoubleVector3 feet = this.cameraPosition + (DoubleVector3.Down * this.eyeOffset);
            BlockPosition feetBlock = new BlockPosition();
            EntityRecord feetRecord;
            byte feetKind = 0;
            feetBlock.X = ((Int32)(Math.Floor(feet.X)));
            feetBlock.Y = ((Int32)(Math.Floor(feet.Y)));
            feetBlock.Z = ((Int32)(Math.Floor(feet.Z)));
            this.ReadBlockState(feetBlock, out feetKind, out feetRecord);
            // Rebuilt from start rather than added to the current feet, so a step-up's extra unit
            // of height is included.
            feet = start + (direction * remaining);
            feetBlock.X = ((Int32)(Math.Floor(feet.X)));
            feetBlock.Y = ((Int32)(Math.Floor(feet.Y)));
            feetBlock.Z = ((Int32)(Math.Floor(feet.Z)));
            this.ReadBlockState(feetBlock, out feetKind, out feetRecord);
            // The new feet point is converted back to eye height before being stored.
            this.cameraPosition = feet + (DoubleVector3.Up * this.eyeOffset);
            feet = this.cameraPosition + (DoubleVector3.Down * this.eyeOffset);
            feetBlock.X = ((Int32)(Math.Floor(feet.X)));
            feetBlock.Y = ((Int32)(Math.Floor(feet.Y)));
            feetBlock.Z = ((Int32)(Math.Floor(feet.Z)));
            this.ReadBlockState(feetBlock, out feetKind, out feetRecord);
        }
    }

    /// <summary>
    /// Reports whether any bounding corner at the feet has a surface within 2 units straight below
    /// it. It returns true at the first such corner, and false if none qualifies.
    /// </summary>
    private bool IsGrounded() {
        DoubleVector3 feet = this.cameraPosition + (DoubleVector3.Down * this.eyeOffset);
        // BuildCornerPoints rewrites the shared boundsCorners field on every call, so the array
        // always holds the corners for the latest feet position.
        this.BuildCornerPoints(feet, this.boundsCorners);
        for (int corner = 0; corner < this.boundsCorners.Length; corner = (corner + 1)) {
            GridCell2 hitCell = new GridCell2();
            hitCell.X = -1;
            hitCell.Y = -1;
            hitCell.Z = -1;
            IntVector3 hitNormal = new IntVector3(1, 0, 0);
            float hitDistance = 0;
            // Each corner casts along (0,-1,0) through chunks3. A corner 1.5 units above a floor
            // counts as grounded; one 2 or more units above does not.
            if (this.TraceChunkSurfaces(this.chunks3, this.boundsCorners[corner].X, this.boundsCorners[corner].Y, this.boundsCorners[corner].Z, 0f, -1f, 0f, false, ref hitCell, ref hitNormal, ref hitDistance) && (hitDistance < 2f)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs one player step. It samples the blocked state before moving, builds the view axes and
    /// input, applies jump, walk speed, drag and gravity to originPoint, moves by (velocity + walk)
    /// × elapsed seconds, then plays a landing sound when the feet have just become blocked.
    /// </summary>
    private void UpdatePlayer(GameTime gameTime) {
        // Taken before any movement, so that the check at the end detects only the transition from
        // open to blocked.
        bool feetWereBlocked = this.IsPositionBlocked(this.cameraPosition + (DoubleVector3.Down * this.eyeOffset));
        // The point halfway between eye and feet decides submerged, which selects the slower
        // speed, the higher drag and the swim jump.
        bool submerged = this.IsPositionBlocked(this.cameraPosition + (DoubleVector3.Down * this.eyeOffset * 0.5));
        this.forward = new DoubleVector3(0, 0, 1);
        // forward carries the pitch too, so looking down tilts W and S movement downward until
        // input.Y is cleared later.
        this.forward.RotateRadians(this.yaw, this.pitch, 0);
        DoubleVector3 up = new DoubleVector3(0, 1, 0);
        // up × forward has the length of forward's horizontal part only. At 60° of pitch that part
        // is 0.5, so right is normalized to keep strafing at full weight.
        DoubleVector3 right = up.CrossWith(this.forward);
        right.Normalize();
        DoubleVector3 input = new DoubleVector3(0, 0, 0);
        // Movement keys are read only when CurrentMode is 0. In any other mode input stays zero,
        // and only gravity and carried velocity move the player.
        if (this.CurrentMode == 0) {
            KeyboardState forwardKeys = Keyboard.GetState();
            if (forwardKeys.IsKeyDown(Keys.W)) {
                input = input + this.forward;
            }

            KeyboardState backKeys = Keyboard.GetState();
            if (backKeys.IsKeyDown(Keys.S)) {
                input = input - this.forward;
            }

            KeyboardState leftKeys = Keyboard.GetState();
            if (leftKeys.IsKeyDown(Keys.A)) {
                input = input - right;
            }

            KeyboardState rightKeys = Keyboard.GetState();
            if (rightKeys.IsKeyDown(Keys.D)) {
                input = input + right;
            }
        }

        bool walking = false;
        // When ShowFps is set, Space and LeftControl add straight vertical input. Further down,
        // velocity is reset to zero each frame, so movement comes from input alone.
        if (this.ShowFps) {
            if (this.CurrentMode == 0) {
                KeyboardState riseKeys = Keyboard.GetState();
                if (riseKeys.IsKeyDown(Keys.Space)) {
                    input = input + DoubleVector3.Up;
                }

                KeyboardState sinkKeys = Keyboard.GetState();
                if (sinkKeys.IsKeyDown(Keys.LeftControl)) {
                    input = input + DoubleVector3.Down;
                }
            }
        }
        else {
            // While Space is held, a grounded player gets an upward velocity of 25 each frame. Off
            // the ground, a submerged player gets 5 instead, which allows swimming upward. Neither
            // rule applies otherwise.
            if ((this.CurrentMode == 0) && Keyboard.GetState().IsKeyDown(Keys.Space)) {
                if (this.IsGrounded()) {
                    this.originPoint.Y = 25;
                }
                else {
                    if (submerged) {
                        this.originPoint.Y = 5;
                    }
                }
            }
        }

        // Walking means being grounded and having any input. This is tested before input.Y is
        // cleared, so with ShowFps set, vertical keys alone also count.
        if (this.IsGrounded() && (input.Length() > 0)) {
            walking = true;
        }

        if (walking) {
            // The instance is created once from jumpSound and then reused, so starting and
            // stopping always act on the same sound.
            if ((this.AlarmSound == null)) {
                this.AlarmSound = this.jumpSound.CreateInstance();
            }

            this.AlarmSound.Play();
        }
        else {
            // Stop is only called on an instance that exists and has not been disposed.
            if (((this.AlarmSound != null) && !this.AlarmSound.IsDisposed)) {
                this.AlarmSound.Stop();
            }
        }

        // Drops the pitch and vertical parts of the input. Because normalization comes afterwards,
        // looking down does not slow horizontal walking.
        if (!this.ShowFps) {
            input.Y = 0;
        }

        DoubleVector3 walkVelocity = new DoubleVector3(0, 0, 0);
        // Normalizing first keeps diagonals from being faster. W+D gives length about 1.41, which
        // is scaled back to 1, then to 20 (or 8 submerged).
        if (input.Length() > 0) {
            input.Normalize();
            if (submerged) {
                walkVelocity = input * 8;
            }
            else {
                walkVelocity = input * 20;
            }
        }

        // Drag grows with the square of speed. In air at speed 30 it is 900 × 0.002 = 1.8 per
        // second. Submerged at speed 10 it is 100 × 0.4 = 40 per second.
        double dragFactor = 0.002;
        if (submerged) {
            dragFactor = 0.4;
        }

        double drag = this.originPoint.Length();
        drag = drag * drag * dragFactor;
        DoubleVector3 dragDirection = -this.originPoint;
        // At zero velocity the direction stays zero and no drag is applied; the guard keeps
        // Normalize off a zero vector.
        if (dragDirection.Length() > 0) {
            dragDirection.Normalize();
        }

        // Gravity adds 40 per second downward, about 0.67 per frame at 60 frames per second. With
        // ShowFps set, velocity is zeroed instead.
        if (this.ShowFps) {
            this.originPoint = new DoubleVector3(0, 0, 0);
        }
        else {
            this.originPoint = this.originPoint + (DoubleVector3.Down * 40 * gameTime.ElapsedGameTime.TotalSeconds);
        }

        // Drag points against the velocity as it was before gravity was added this frame.
        this.originPoint = this.originPoint + (dragDirection * drag * gameTime.ElapsedGameTime.TotalSeconds);
        // walkVelocity is added only to this step and is never stored in originPoint, so walking
        // stops as soon as the keys are released.
        DoubleVector3 step = (this.originPoint + walkVelocity) * gameTime.ElapsedGameTime.TotalSeconds;
        DoubleVector3 motion = step;
        // ShowTiming selects collision-checked movement. Without it, the camera simply moves
        // through anything.
        if (this.ShowTiming) {
            this.MoveWithCollision(motion);
        }
        else {
            this.cameraPosition = this.cameraPosition + motion;
        }

        // A landing is feet blocked now but open at the start of the step. Speeds above 25 play
        // doorSound, anything else plays landSound. When MoveWithCollision hit something, downward
        // velocity has already been cleared, so this check sees the reduced speed.
        bool feetBlocked = this.IsPositionBlocked(this.cameraPosition + (DoubleVector3.Down * this.eyeOffset));
        if ((feetBlocked && !feetWereBlocked)) {
            if (this.originPoint.Length() > 25) {
                this.doorSound.Play();
            }
            else {
                this.landSound.Play();
            }
        }

    }

    /// <summary>
    /// Rebuilds four planes from the camera position and four corner rays of a pyramid that spans
    /// ±1 by ±1 at depth 1 before RotateCamera turns it. Each plane passes through the camera and
    /// two neighbouring corner rays.
    /// </summary>
    private void UpdateSideFaces() {
        DoubleVector3 bottomLeft = new DoubleVector3(-1, -1, 1);
        DoubleVector3 bottomLeftRay = this.RotateCamera(bottomLeft);
        DoubleVector3 topLeft = new DoubleVector3(-1, 1, 1);
        DoubleVector3 topLeftRay = this.RotateCamera(topLeft);
        DoubleVector3 topRight = new DoubleVector3(1, 1, 1);
        DoubleVector3 topRightRay = this.RotateCamera(topRight);
        DoubleVector3 bottomRight = new DoubleVector3(1, -1, 1);
        DoubleVector3 bottomRightRay = this.RotateCamera(bottomRight);
        // Going around the corners, the planes follow the same cycle: top-left to bottom-left,
        // bottom-left to bottom-right, bottom-right to top-right, top-right to top-left. The field
        // names do not match these sides. Swapping any pair of points would break the shared
        // cycle.
        this.frustumNear.DefineFromPoints(this.cameraPosition, (this.cameraPosition + topLeftRay), (this.cameraPosition + bottomLeftRay));
        this.frustumFar.DefineFromPoints(this.cameraPosition, (this.cameraPosition + bottomRightRay), (this.cameraPosition + topRightRay));
        this.frustumLeft.DefineFromPoints(this.cameraPosition, (this.cameraPosition + topRightRay), (this.cameraPosition + topLeftRay));
        this.frustumRight.DefineFromPoints(this.cameraPosition, (this.cameraPosition + bottomLeftRay), (this.cameraPosition + bottomRightRay));
    }

    /// <summary>
    /// Writes three vertices that share one tile, each with its own normal, at index and advances
    /// index by 3. The caller must leave room; an array overrun throws after the earlier slots have
    /// already been written.
    /// </summary>
    public void EmitTriangle(int tile, Vertex[] vertices, ref int index, SingleVector3 p0, SingleVector3 p1, SingleVector3 p2, IntVector3 n0, IntVector3 n1, IntVector3 n2) {
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p1, n1);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
    }

    /// <summary>
    /// Splits the quad p0-p1-p2-p3 into triangles (p0,p1,p2) and (p0,p2,p3) under one normal,
    /// writing six vertices and advancing index by 6.
    /// </summary>
    public void EmitSixVertices(int tile, Vertex[] vertices, ref int index, SingleVector3 p0, SingleVector3 p1, SingleVector3 p2, SingleVector3 p3, IntVector3 normal) {
        vertices[index] = new Vertex(tile, p0, normal);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p1, normal);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, normal);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p0, normal);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, normal);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p3, normal);
        index = (index + 1);
    }

    /// <summary>
    /// Writes six vertices, not nine: the same two-triangle split of p0-p3, but each corner keeps
    /// its own normal.
    /// </summary>
    public void EmitNineVertices(int tile, Vertex[] vertices, ref int index, SingleVector3 p0, SingleVector3 p1, SingleVector3 p2, SingleVector3 p3, IntVector3 n0, IntVector3 n1, IntVector3 n2, IntVector3 n3) {
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p1, n1);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p3, n3);
        index = (index + 1);
    }

    /// <summary>
    /// Writes nine vertices as triangles (p0,p1,p2), (p0,p2,p4) and (p4,p2,p3), each point with its
    /// matching normal, and advances index by 9.
    /// </summary>
    public void EmitTwelveVertices(int tile, Vertex[] vertices, ref int index, SingleVector3 p0, SingleVector3 p1, SingleVector3 p2, SingleVector3 p3, SingleVector3 p4, IntVector3 n0, IntVector3 n1, IntVector3 n2, IntVector3 n3, IntVector3 n4) {
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p1, n1);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p4, n4);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p4, n4);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p3, n3);
        index = (index + 1);
    }

    /// <summary>
    /// Writes twelve vertices as triangles (p0,p1,p2), (p0,p2,p4), (p0,p3,p4) and (p0,p4,p5), all
    /// sharing p0, and advances index by 12.
    /// </summary>
    public void EmitFourTriangles(int tile, Vertex[] vertices, ref int index, SingleVector3 p0, SingleVector3 p1, SingleVector3 p2, SingleVector3 p3, SingleVector3 p4, SingleVector3 p5, IntVector3 n0, IntVector3 n1, IntVector3 n2, IntVector3 n3, IntVector3 n4, IntVector3 n5) {
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p1, n1);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p2, n2);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p4, n4);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p3, n3);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p4, n4);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p0, n0);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p4, n4);
        index = (index + 1);
        vertices[index] = new Vertex(tile, p5, n5);
        index = (index + 1);
    }

    /// <summary>
    /// Chooses the geometry for a cell from which of its eight corners are filled. The filled count
    /// picks a case, and inside it the exact set of corners picks one shape. Patterns that match no
    /// listed set emit nothing.
    /// </summary>
    public void EmitFaceVerticesForMask(int tile, int corner0, int corner1, int corner2, int corner3, int corner4, int corner5, int corner6, int corner7, Vertex[] vertices, ref int index) {
        // Corners are expected to be 0 or 1. A value of 2 skews both the count and the set tests:
        // corner0 = 2 with every other corner 0 gives filled 2, and corner0 + corner3 == 2 then
        // emits the case-2 shape.
        int filled = corner0 + corner1 + corner2 + corner3 + corner4 + corner5 + corner6 + corner7;
        // With 0/1 inputs, each branch in a case tests a different set of that size, so at most
        // one branch fires per call. The most any call writes is 12 vertices (case 4). A count of
        // 8 has no case, and 0 emits nothing.
        switch (filled) {
            // With one filled corner, only corners 0 to 3 produce a triangle. A single corner from
            // 4 to 7 emits nothing.
            case 1:
                if ((corner0 == 1)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.YAxisUp, SingleVector3.ZAxis, IntVector3.Left, IntVector3.Down, IntVector3.Back);
                }

                if ((corner1 == 1)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.UpForward, SingleVector3.RightForward, IntVector3.Forward, IntVector3.Down, IntVector3.Left);
                }

                if ((corner2 == 1)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.One, SingleVector3.XAxis, IntVector3.Right, IntVector3.Down, IntVector3.Forward);
                }

                if ((corner3 == 1)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.UpRight, SingleVector3.Origin, IntVector3.Back, IntVector3.Down, IntVector3.Right);
                }

                break;
            // Each matching pair of corners emits six vertices through EmitNineVertices.
            case 2:
                if (((corner0 + corner3) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.UpRight, SingleVector3.YAxisUp, SingleVector3.ZAxis, IntVector3.Back, IntVector3.Down, IntVector3.Down, IntVector3.Back);
                }

                if (((corner1 + corner2) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.UpForward, SingleVector3.One, SingleVector3.XAxis, IntVector3.Forward, IntVector3.Down, IntVector3.Down, IntVector3.Forward);
                }

                if (((corner0 + corner1) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.YAxisUp, SingleVector3.UpForward, SingleVector3.RightForward, IntVector3.Left, IntVector3.Down, IntVector3.Down, IntVector3.Left);
                }

                if (((corner3 + corner2) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.One, SingleVector3.UpRight, SingleVector3.Origin, IntVector3.Right, IntVector3.Down, IntVector3.Down, IntVector3.Right);
                }

                if (((corner0 + corner4) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.UpRight, SingleVector3.UpForward, SingleVector3.ZAxis, IntVector3.Left, IntVector3.Left, IntVector3.Back, IntVector3.Back);
                }

                if (((corner1 + corner5) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.YAxisUp, SingleVector3.One, SingleVector3.RightForward, IntVector3.Forward, IntVector3.Forward, IntVector3.Left, IntVector3.Left);
                }

                if (((corner2 + corner6) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.UpForward, SingleVector3.UpRight, SingleVector3.XAxis, IntVector3.Right, IntVector3.Right, IntVector3.Forward, IntVector3.Forward);
                }

                if (((corner3 + corner7) 
                            == 2)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.One, SingleVector3.YAxisUp, SingleVector3.Origin, IntVector3.Back, IntVector3.Back, IntVector3.Right, IntVector3.Right);
                }

                break;
            // Each matching set of three emits nine vertices. Some branches repeat a position,
            // which produces zero-area triangles that still take slots.
            case 3:
                if (((corner0 + corner1 + corner2) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.YAxisUp, SingleVector3.UpForward, SingleVector3.One, SingleVector3.XAxis, IntVector3.Left, IntVector3.Down, IntVector3.Down, IntVector3.Down, IntVector3.Forward);
                }

                if (((corner1 + corner2 + corner3) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.UpForward, SingleVector3.One, SingleVector3.UpRight, SingleVector3.Origin, IntVector3.Forward, IntVector3.Down, IntVector3.Down, IntVector3.Down, IntVector3.Right);
                }

                if (((corner2 + corner3 + corner0) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.One, SingleVector3.UpRight, SingleVector3.YAxisUp, SingleVector3.ZAxis, IntVector3.Right, IntVector3.Down, IntVector3.Down, IntVector3.Down, IntVector3.Back);
                }

                if (((corner3 + corner0 + corner1) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.UpRight, SingleVector3.YAxisUp, SingleVector3.UpForward, SingleVector3.RightForward, IntVector3.Back, IntVector3.Down, IntVector3.Down, IntVector3.Down, IntVector3.Left);
                }

                if (((corner0 + corner1 + corner5) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.One, SingleVector3.RightForward, IntVector3.Left, IntVector3.Down, IntVector3.Forward, IntVector3.Left, IntVector3.Left);
                }

                if (((corner1 + corner2 + corner6) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.UpRight, SingleVector3.XAxis, IntVector3.Forward, IntVector3.Down, IntVector3.Right, IntVector3.Forward, IntVector3.Forward);
                }

                if (((corner2 + corner3 + corner7) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.One, SingleVector3.One, SingleVector3.YAxisUp, SingleVector3.Origin, IntVector3.Right, IntVector3.Down, IntVector3.Back, IntVector3.Right, IntVector3.Right);
                }

                if (((corner3 + corner0 + corner4) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.UpForward, SingleVector3.ZAxis, IntVector3.Back, IntVector3.Down, IntVector3.Left, IntVector3.Back, IntVector3.Back);
                }

                if (((corner1 + corner5 + corner2) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.YAxisUp, SingleVector3.One, SingleVector3.One, SingleVector3.XAxis, IntVector3.Forward, IntVector3.Forward, IntVector3.Left, IntVector3.Down, IntVector3.Forward);
                }

                if (((corner2 + corner6 + corner3) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.UpForward, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.Origin, IntVector3.Right, IntVector3.Right, IntVector3.Forward, IntVector3.Down, IntVector3.Right);
                }

                if (((corner3 + corner7 + corner0) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.One, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.ZAxis, IntVector3.Back, IntVector3.Back, IntVector3.Right, IntVector3.Down, IntVector3.Back);
                }

                if (((corner0 + corner4 + corner1) 
                            == 3)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.UpRight, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.RightForward, IntVector3.Left, IntVector3.Left, IntVector3.Back, IntVector3.Down, IntVector3.Left);
                }

                break;
            // The first five sets emit a six-vertex quad under one normal. The last six emit
            // twelve vertices through EmitFourTriangles.
            case 4:
                if (((corner0 + corner1 + corner2 + corner3) 
                            == 4)) {
                    this.EmitSixVertices(tile, vertices, ref index, SingleVector3.YAxisUp, SingleVector3.UpForward, SingleVector3.One, SingleVector3.UpRight, IntVector3.Down);
                }

                if (((corner1 + corner5 + corner6 + corner2) 
                            == 4)) {
                    this.EmitSixVertices(tile, vertices, ref index, SingleVector3.HalfForward, SingleVector3.UpHalfForward, SingleVector3.UpRightHalfForward, SingleVector3.RightHalfForward, IntVector3.Forward);
                }

                if (((corner0 + corner4 + corner7 + corner3) 
                            == 4)) {
                    this.EmitSixVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.One, SingleVector3.UpForward, SingleVector3.ZAxis, IntVector3.Back);
                }

                if (((corner0 + corner4 + corner5 + corner1) 
                            == 4)) {
                    this.EmitSixVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.UpRight, SingleVector3.One, SingleVector3.RightForward, IntVector3.Left);
                }

                if (((corner3 + corner7 + corner6 + corner2) 
                            == 4)) {
                    this.EmitSixVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.UpForward, SingleVector3.YAxisUp, SingleVector3.Origin, IntVector3.Right);
                }

                if (((corner0 + corner1 + corner2 + corner5) 
                            == 4)) {
                    this.EmitFourTriangles(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.One, SingleVector3.One, SingleVector3.XAxis, IntVector3.Left, IntVector3.Down, IntVector3.Forward, IntVector3.Left, IntVector3.Down, IntVector3.Forward);
                }

                if (((corner1 + corner2 + corner3 + corner6) 
                            == 4)) {
                    this.EmitFourTriangles(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.Origin, IntVector3.Forward, IntVector3.Down, IntVector3.Right, IntVector3.Forward, IntVector3.Down, IntVector3.Right);
                }

                if (((corner2 + corner3 + corner0 + corner7) 
                            == 4)) {
                    this.EmitFourTriangles(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.One, SingleVector3.One, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.ZAxis, IntVector3.Right, IntVector3.Down, IntVector3.Back, IntVector3.Right, IntVector3.Down, IntVector3.Back);
                }

                if (((corner3 + corner0 + corner1 + corner4) 
                            == 4)) {
                    this.EmitFourTriangles(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.RightForward, IntVector3.Back, IntVector3.Down, IntVector3.Left, IntVector3.Back, IntVector3.Down, IntVector3.Left);
                }

                if (((corner0 + corner1 + corner2 + corner6) 
                            == 4)) {
                    this.EmitFourTriangles(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.YAxisUp, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.UpRight, SingleVector3.XAxis, IntVector3.Left, IntVector3.Down, IntVector3.Down, IntVector3.Right, IntVector3.Forward, IntVector3.Forward);
                }

                if (((corner1 + corner2 + corner3 + corner7) 
                            == 4)) {
                    this.EmitFourTriangles(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.UpForward, SingleVector3.One, SingleVector3.One, SingleVector3.YAxisUp, SingleVector3.Origin, IntVector3.Forward, IntVector3.Down, IntVector3.Down, IntVector3.Back, IntVector3.Right, IntVector3.Right);
                }

                break;
            // The five-corner sets all contain corners 0 to 3 or reuse positions, and each emits
            // nine vertices.
            case 5:
                if (((corner0 + corner1 + corner2 + corner3 + corner5) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.One, SingleVector3.One, SingleVector3.UpRight, IntVector3.Down, IntVector3.Forward, IntVector3.Left, IntVector3.Down, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner3 + corner6) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.YAxisUp, IntVector3.Down, IntVector3.Right, IntVector3.Forward, IntVector3.Down, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner3 + corner7) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.One, SingleVector3.One, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.UpForward, IntVector3.Down, IntVector3.Back, IntVector3.Right, IntVector3.Down, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner3 + corner4) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.One, IntVector3.Down, IntVector3.Left, IntVector3.Back, IntVector3.Down, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner4 + corner5) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.XAxis, SingleVector3.UpRight, SingleVector3.One, SingleVector3.One, SingleVector3.XAxis, IntVector3.Left, IntVector3.Left, IntVector3.Left, IntVector3.Down, IntVector3.Forward);
                }

                if (((corner1 + corner2 + corner3 + corner5 + corner6) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.Origin, SingleVector3.YAxisUp, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.Origin, IntVector3.Forward, IntVector3.Forward, IntVector3.Forward, IntVector3.Down, IntVector3.Right);
                }

                if (((corner2 + corner3 + corner0 + corner6 + corner7) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.ZAxis, SingleVector3.UpForward, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.ZAxis, IntVector3.Right, IntVector3.Right, IntVector3.Right, IntVector3.Down, IntVector3.Back);
                }

                if (((corner3 + corner0 + corner1 + corner7 + corner4) 
                            == 5)) {
                    this.EmitTwelveVertices(tile, vertices, ref index, SingleVector3.RightForward, SingleVector3.One, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.RightForward, IntVector3.Back, IntVector3.Back, IntVector3.Back, IntVector3.Down, IntVector3.Left);
                }

                break;
            // Every branch passes p0 equal to p1 and p2 equal to p3. The six vertices therefore
            // form zero-area triangles, but they still advance index by 6.
            case 6:
                if (((corner0 + corner1 + corner2 + corner3 + corner5 + corner6) 
                            == 6)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.UpRight, SingleVector3.UpRight, IntVector3.Down, IntVector3.Forward, IntVector3.Forward, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner3 + corner6 + corner7) 
                            == 6)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.YAxisUp, SingleVector3.YAxisUp, IntVector3.Down, IntVector3.Right, IntVector3.Right, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner3 + corner5 + corner4) 
                            == 6)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.One, SingleVector3.One, IntVector3.Down, IntVector3.Left, IntVector3.Left, IntVector3.Down);
                }

                if (((corner0 + corner1 + corner2 + corner3 + corner4 + corner7) 
                            == 6)) {
                    this.EmitNineVertices(tile, vertices, ref index, SingleVector3.One, SingleVector3.One, SingleVector3.UpForward, SingleVector3.UpForward, IntVector3.Down, IntVector3.Back, IntVector3.Back, IntVector3.Down);
                }

                break;
            // The missing corner (7, 4, 5 or 6 in turn) picks a triangle whose three positions are
            // identical, so three vertex slots are used for a zero-area triangle.
            case 7:
                if (((corner0 + corner1 + corner3 + corner2 + corner5 + corner6 + corner7) 
                            == 7)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.YAxisUp, SingleVector3.YAxisUp, SingleVector3.YAxisUp, IntVector3.Down, IntVector3.Forward, IntVector3.Right);
                }

                if (((corner0 + corner1 + corner3 + corner2 + corner4 + corner6 + corner7) 
                            == 7)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.UpForward, SingleVector3.UpForward, SingleVector3.UpForward, IntVector3.Down, IntVector3.Right, IntVector3.Back);
                }

                if (((corner0 + corner1 + corner3 + corner2 + corner4 + corner5 + corner7) 
                            == 7)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.One, SingleVector3.One, SingleVector3.One, IntVector3.Down, IntVector3.Back, IntVector3.Left);
                }

                if (((corner0 + corner1 + corner3 + corner2 + corner4 + corner5 + corner6) 
                            == 7)) {
                    this.EmitTriangle(tile, vertices, ref index, SingleVector3.UpRight, SingleVector3.UpRight, SingleVector3.UpRight, IntVector3.Down, IntVector3.Left, IntVector3.Forward);
                }

                break;
            case 0:
                break;
        }
    }

    /// <summary>
    /// Looks up lightSources by X and then Z, ignoring coord.Y, and returns null when either level
    /// is missing.
    /// </summary>
    private CellGrid GetTile(ChunkCoord coord) {
        if (this.lightSources.ContainsKey(coord.X)) {
            Dictionary<int, CellGrid> row = this.lightSources[coord.X];
            if (row.ContainsKey(coord.Z)) {
                return row[coord.Z];
            }
        }
        return null;
    }

    /// <summary>
    /// Flattens grid coordinates with X fastest, then Y, then Z. With ChunkCountPerAxis 4, (1,2,3)
    /// maps to 3·16 + 2·4 + 1 = 57. Each coordinate must already lie between 0 and
    /// ChunkCountPerAxis - 1.
    /// </summary>
    private ChunkContext GetCellAt(GridCoord coord) {
        return this.cells2[((coord.Z * this.ChunkCountPerAxis * this.ChunkCountPerAxis) 
                    + (coord.Y * this.ChunkCountPerAxis) + coord.X)];
    }

    /// <summary>
    /// Same flattening as GetCellAt, but relative to ActiveOrigin, returning null when the index
    /// falls outside cells2. Only the combined index is range-checked, so each offset has to be
    /// kept within 0 to ChunkCountPerAxis - 1 by the caller.
    /// </summary>
    private ChunkContext FindCell(ChunkCoord coord) {
        int offsetX = coord.X - this.ActiveOrigin.X;
        int offsetY = coord.Y - this.ActiveOrigin.Y;
        int offsetZ = coord.Z - this.ActiveOrigin.Z;
        int index = offsetZ * this.ChunkCountPerAxis * this.ChunkCountPerAxis + offsetY * this.ChunkCountPerAxis + offsetX;
        if (index >= 0 && index < this.cells2.Length) return this.cells2[index];
        return null;
    }

    /// <summary>
    /// Uses the same origin-relative index as FindCell but without its range test, and writes into
    /// an existing cell object. The coordinate must be inside the active grid and the cell at that
    /// index must not be null.
    /// </summary>
    private void SetChunk(ChunkCoord coord, ChunkColumn column) {
        int offsetX = coord.X - this.ActiveOrigin.X;
        int offsetY = coord.Y - this.ActiveOrigin.Y;
        int offsetZ = coord.Z - this.ActiveOrigin.Z;
        this.cells2[offsetZ * this.ChunkCountPerAxis * this.ChunkCountPerAxis + offsetY * this.ChunkCountPerAxis + offsetX].Column = column;
    }

    /// <summary>
    /// Reads chunkCache2 (X, then Y, then Z) while holding cacheLock, so the lookup does not run at
    /// the same time as other code that takes the same lock. It returns null if any level is
    /// missing.
    /// </summary>
    private ChunkColumn GetChunkAt(ChunkCoord coord) {
        ChunkColumn column;
        Dictionary<int, Dictionary<int, ChunkColumn>> byY;
        Dictionary<int, ChunkColumn> byZ;
        bool lockTaken = false;
        ChunkColumn result;
        object sync = default(object);
        try {
            // The ref-flag form of Monitor.Enter records whether the lock was actually acquired,
            // so that finally releases it only in that case.
            Monitor.Enter((sync = this.cacheLock), ref lockTaken);
            column = null;
            if (this.chunkCache2.TryGetValue(coord.X, out byY) && byY.TryGetValue(coord.Y, out byZ)) {
                byZ.TryGetValue(coord.Z, out column);
            }
            result = column;
        }
        finally {
            if (lockTaken) {
                Monitor.Exit(sync);
            }
        }
        return result;
    }

    /// <summary>
    /// Marches from start in fixed steps of (stepX, stepY, stepZ), for at most 60 steps,
    /// multiplying a full-strength colour by each block's effect. It returns the colour on leaving
    /// the loaded chunks or after the last step, and default(FloatColor) at the first block that
    /// passes none of the transparency tests.
    /// </summary>
    private FloatColor TraceLightRay(ChunkContext chunk, SingleVector3 start, byte blockKind, int face, float stepX, float stepY, float stepZ) {
        try {
            // For face 6 only, the listed block kinds shift the start one unit along Z, down for
            // 19, 28, 21 and 27 and up for 20, 29, 22 and 30. Any other kind leaves the start
            // unchanged.
            if ((face == 6)) {
                switch (blockKind) {
                    case 19:
                    case 28:
                        start.Z -= 1f;
                        break;
                    case 20:
                    case 29:
                        start.Z += 1f;
                        break;
                    case 21:
                    case 27:
                        start.Z -= 1f;
                        break;
                    case 22:
                    case 30:
                        start.Z += 1f;
                        break;
                }
            }

            FloatColor light = new FloatColor(1f);
            SingleVector3 position = start;
            // The ray's reach is 60 steps times the step length; a step of length 0.5 covers 30
            // units.
            for (int step = 0; step < 60; step = (step + 1)) {
                byte kind;
                byte variant;
                byte level;
                byte amount;
                variant = 0;
                SingleVector3 previous = position;
                // WrapToChunk may replace chunk and rebase position into it. previous keeps the
                // unwrapped point for the error message.
                this.WrapToChunk(ref chunk, ref position);
                // Running off the loaded chunks ends the march with the colour gathered so far,
                // not with darkness.
                if (chunk == null || chunk.Column == null) return light;
                // Casting truncates toward zero. Position is expected to be non-negative local
                // coordinates once WrapToChunk has run.
                SByteVector local = new SByteVector((sbyte)position.X, (sbyte)position.Y, (sbyte)position.Z);
                try {
                    chunk.Column.ReadBlockQuad(local, out kind, out variant, out level, out amount);
                }
                catch (Exception readError) {
                    // Read failures are rethrown with the local, wrapped and previous positions
                    // and whether chunk was null, keeping the original error as the inner
                    // exception.
                    throw new Exception("visiblityStatus Client cl - " + local.ToString() + " - " + position.ToString() + " - " + previous.ToString() + " - " + (chunk == null).ToString(), readError);
                }

                bool dimmed = false;
                bool lit = this.IsFaceLit(kind, variant, level, (float)amount);
                bool plant = false;
                bool tinted = false;
                bool liquid = false;
                float liquidScale = 0f;
                // A lit block skips all the tests below, so it passes without dimming, plant or
                // tint effects. Kind 31 still applies its own factor.
                if (!lit) {
                    // partial is true when both level and amount are non-zero.
                    bool partial = ((level != 0) 
                    && (amount > 0));
                    plant = this.IsPlantBlock(kind, variant);
                    tinted = this.IsFaceVisible(kind, variant);
                    liquid = this.IsLiquid(kind);
                    dimmed = this.IsFaceVisible(kind, variant, level, amount);
                    // For liquids the scale comes from BlockTypes[variant]. If that entry is null,
                    // liquidScale stays 0 and the multiply below turns the colour black.
                    if (liquid) {
                        ChunkMesh mesh = this.BlockTypes[variant];
                        if (mesh != null) {
                            liquidScale = mesh.Scale;
                        }
                    }

                    // Any block that is not partial, plant or tinted and is not kind 11, 12, 13,
                    // 14 or 31 stops the ray.
                    if (!partial && !plant && !tinted && kind != 11 && kind != 12 && kind != 14 && kind != 13 && kind != 31) {
                        return default(FloatColor);
                    }
                }

                // The factors multiply. A dimmed, tinted block with effect (0.5, 1, 1) leaves R at
                // 1 × 0.9 × 0.5 = 0.45 and G and B at 0.9.
                if (dimmed) {
                    light.R = light.R * 0.9f;
                    light.G = light.G * 0.9f;
                    light.B = light.B * 0.9f;
                }

                if (plant) {
                    BlockType plantType = this.blockTypes[variant];
                    light.R = light.R * plantType.Effect.X;
                    light.G = light.G * plantType.Effect.Y;
                    light.B = light.B * plantType.Effect.Z;
                }

                if (kind == 31) {
                    light *= 0.2f;
                }

                if (tinted) {
                    BlockType tintType = this.blockTypes[variant];
                    light.R = light.R * tintType.Effect.X;
                    light.G = light.G * tintType.Effect.Y;
                    light.B = light.B * tintType.Effect.Z;
                }

                if (liquid) {
                    light *= liquidScale;
                }

                // The step is added to the wrapped position, so the next WrapToChunk works from
                // local coordinates.
                position.X = position.X + stepX;
                position.Y = position.Y + stepY;
                position.Z = position.Z + stepZ;
            }
            return light;
        }
        catch (Exception traceError) {
            // Every failure, including the already-wrapped read error, is wrapped again, so read
            // errors arrive two exceptions deep.
            throw new Exception("calculateLightingValue Client cl - ", traceError);
        }
    }

    /// <summary>
    /// True only when CellInfo.IsKnownKind accepts kind and variant is 5, 9, 37, 38, 40 or 42.
    /// TraceLightRay uses this to apply the variant's Effect as a per-channel tint.
    /// </summary>
    private bool IsFaceVisible(byte kind, byte variant) {
        if (CellInfo.IsKnownKind(kind)) {
            if ((variant == 9) 
                        || ((variant == 5) 
                        || ((variant == 38) 
                        || ((variant == 37) 
                        || ((variant == 40) 
                        || (variant == 42)))))) {
                return true;
            }
        }
        return false;
    }
}
