// Stand-in for the game: prints the arguments it got and exits 0. Built into stubs/mirror's client.jar (see README).
package net.minecraft.client.main;

public class Main {
    public static void main(String[] args) {
        System.out.println("Jogo substituto: " + String.join(" ", args));
    }
}
