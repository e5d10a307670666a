/*
 * Interface a robot controller implements to draw lines, report drawing progress and position,
 * start and exit a thread, and keep a text log.
 */
using System;
using System.Windows;


namespace nanoRoverMath
{
    interface RobotControllBase
    {
        bool isDrawing();
        int getDrawingLineIndex();
        Point getRobotPos();
        void drawStart(Line[] lines, double stepX);
        void abortDrawingTask();
        void startThread();
        void exitThread();
        void appendLogLine(String s);
        void appendLog(String s);
        String getLog();   
        
    }

    
    
   
}
