// The Linux updater that Launchie's Finish() writes out as updater.jar and starts in the game's folder:
//   java -jar updater.jar CraftY <binary> <pid> 1 "<game>"
// It waits until the game (<pid>) has quit, copies the patch that Extract left under
// /var/tmp/Crafty/<game>/__patch/<n>/ into the game's folder, deletes __patch and starts the game again.
import java.io.File;
import java.io.FileInputStream;
import java.io.FileOutputStream;
import java.io.IOException;
import java.io.InputStream;
import java.io.OutputStream;

public class Updater
{
    public static void main(String[] args) throws Exception
    {
        String binary = args[1];
        File running = new File("/proc/" + args[2]);
        File patches = new File("/var/tmp/Crafty/" + args[4] + "/__patch");
        File gameFolder = new File(System.getProperty("user.dir"));

        while (running.exists())
            Thread.sleep(200);

        File[] folders = patches.listFiles();
        if (folders != null)
            for (File folder : folders)
                copy(folder, gameFolder);
        delete(patches);

        ProcessBuilder game = binary.endsWith(".dll")
            ? new ProcessBuilder("dotnet", binary)
            : new ProcessBuilder(new File(gameFolder, binary).getPath());
        game.directory(gameFolder).inheritIO().start();
    }

    private static void copy(File from, File to) throws IOException
    {
        if (from.isDirectory())
        {
            to.mkdirs();
            for (File child : from.listFiles())
                copy(child, new File(to, child.getName()));
            return;
        }
        try (InputStream input = new FileInputStream(from); OutputStream output = new FileOutputStream(to))
        {
            byte[] buffer = new byte[16384];
            int count;
            while ((count = input.read(buffer)) > 0)
                output.write(buffer, 0, count);
        }
    }

    private static void delete(File file)
    {
        File[] children = file.listFiles();
        if (children != null)
            for (File child : children)
                delete(child);
        file.delete();
    }
}
